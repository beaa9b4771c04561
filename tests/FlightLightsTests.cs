// Nav lights, engine light, smoke, lamps' beams, the weather's veil and visors in flight, and the
// rules they rest on: which craft count as winged, a flame's colour by propellant, the murk from
// the weather, the veil's numbers from a given weather.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Keystone;
using NaturalLight;
using NaturalLight.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace NaturalLight.Tests
{
    /// <summary>
    /// Each test either starts the example program fresh through Start or builds its own objects by
    /// hand. xUnit makes a new instance per test and calls Dispose after it, which resets the
    /// static state in Player, Weather and FlightGlobals so that no test sees another's world or
    /// weather.
    /// </summary>
    public class FlightLightsTests : IDisposable
    {
        public void Dispose()
        {
            Player.Reset();
            Weather.Clear();
            // Airy sets this body; clearing it keeps a later test from finding a body left over
            // from an earlier one.
            FlightGlobals.currentMainBody = null;
        }

        /// <summary>Calls a method of the plug-in's own by name (private ones too); 'on' is an object or a type.</summary>
        static object Run(object on, string name, params object[] args)
        {
            // A Type means a static call, so Invoke gets a null target; any other object is
            // searched by its own type and becomes the target.
            Type t = on as Type ?? on.GetType();
            // GetMethod by name alone throws AmbiguousMatchException if the name is overloaded,
            // and returns null if it is missing, so each name used here must match exactly one
            // method.
            MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            // Invoke writes out and ref results back into the args array, which the propellant
            // theory reads afterwards.
            return m.Invoke(on is Type ? null : on, args);
        }

        static T Field<T>(object on, string name)
        {
            // Only non-public instance fields are found, and the boxed value must be exactly T: a
            // float field read as double would fail to unbox.
            return (T)on.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(on);
        }

        /// <summary>The start, as the program runs it, with these words.</summary>
        static void Start(params string[] words)
        {
            // Every start gets deep=false, so the deep sky (which SkyTests shows is worked out on
            // the thread pool over seconds) stays off in these tests.
            Program.Run(words.Append("deep=false").ToArray(), out _, out _);
            // Any error logged during the start fails the test here, before its own checks run.
            Assert.Empty(Player.Errors);
        }

        /// <summary>The object of that name, or null.</summary>
        static Transform Made(string name)
        {
            // The name must be unique in the scene, because the first match wins.
            return UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
        }

        static T Made<T>(string name) where T : Component
        {
            Transform t = Made(name);
            // A missing object gives null rather than throwing, so callers can Assert.Null on a
            // switched-off feature.
            return t != null ? t.GetComponent<T>() : null;
        }

        static Color Tint(Renderer r)
        {
            // The tint is read from the renderer's property block, not its material, so it is what
            // the plug-in set on this renderer alone. The smoke-off check expects all zeros when
            // nothing was set.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            return block.GetColor("_TintColor");
        }

        [Fact]
        public void NavLightsOnTheWingedCraftAtNight()
        {
            // The sun 20 degrees under stands for night. Thirty frames let the lights be made and
            // settle.
            Start("flight", "sun=-20", "frames=30");
            Assert.StartsWith("1 winged craft with lights, ", NavLights.Report);
            Assert.Equal("Wing (left)", Made("Natural Light Port light").parent.name);
            // Seen from the starboard side: its green lamp is lit.
            MeshRenderer starboard = Made<MeshRenderer>("Natural Light Starboard light");
            Assert.Equal("Wing (right)", starboard.transform.parent.name);
            Assert.True(starboard.enabled);
            // The green channel must be more than three times the red one; a red port colour would
            // fail this.
            Assert.True(Tint(starboard).g > 3f * Tint(starboard).r);
            Assert.NotNull(Made("Natural Light Tail light"));
            Assert.NotNull(Made("Natural Light Beacon light"));
            // The strobes flash as it rolls.
            Light strobe = Made<Light>("Natural Light strobe's light");
            int on = 0;
            // Sixty more frames are counted one by one, adding one for each frame the strobe is
            // lit.
            for (int i = 0; i < 60; i++) { Player.Frame(); on += strobe.enabled ? 1 : 0; }
            // Lit at least once but in no more than 20 of the 60 frames, so it flashes rather than
            // staying on or staying dark.
            Assert.InRange(on, 1, 20);

            // Starting again in the same test with navlights=false must leave no port light and no
            // report.
            Start("flight", "sun=-20", "frames=30", "navlights=false");
            Assert.Null(Made("Natural Light Port light"));
            Assert.Equal("", NavLights.Report);
        }

        /// <summary>The first flame's light after a start with these words; 0 when it is off.</summary>
        static float Flame(params string[] words)
        {
            // The caller's words follow "flight" and "frames=30", so each run is a full flight
            // start.
            Start(new[] { "flight", "frames=30" }.Concat(words).ToArray());
            Light flame = Made<Light>("Natural Light engine flame 0");
            // A disabled flame counts as 0, so "off" can be compared as a number.
            return flame.enabled ? flame.intensity : 0f;
        }

        [Fact]
        public void EngineLightsItsSurroundingsInItsFlamesColour()
        {
            float night = Flame("sun=-20");
            Assert.StartsWith("Engine light: 120 kN reaching ", EngineLamps.Report);
            Assert.Contains(GUILayout.Shown, s => s.Contains("\nEngine light: 120 kN"));
            Light flame = Made<Light>("Natural Light engine flame 0");
            // This is the same tint the propellant theory below gives for LiquidFuel with
            // Oxidizer.
            Assert.Equal(new Color(1f, 0.7f, 0.4f), flame.color);
            Transform engine = World.Craft.parts.First(p => p.name == "Engine").transform;
            Assert.Same(engine.Find("model"), flame.transform.parent);
            Light stock = engine.GetComponentsInChildren<Light>(true).First(l => l.name.StartsWith("fx_exhaustLight"));
            // While the plug-in's flame lights the scene, the stock exhaust light's culling mask
            // is 0, so it lights no layer at all.
            Assert.Equal(0, stock.cullingMask);

            // By day the flame stays above 0.01, yet at most half its night strength.
            Assert.InRange(Flame("sun=30"), 0.01f, 0.5f * night);
            // enginelight=2 doubles the night intensity, checked to three decimals.
            Assert.Equal(2f * night, Flame("sun=-20", "enginelight=2"), 3);
            Assert.Equal(0f, Flame("sun=-20", "engines=false"));
            Assert.Equal("", EngineLamps.Report);
            // With engines off, the stock exhaust light gets World.SunMask back.
            Assert.Equal(World.SunMask, World.Craft.parts.First(p => p.name == "Engine").GetComponentsInChildren<Light>(true)
                .First(l => l.name.StartsWith("fx_exhaustLight")).cullingMask);
        }

        /// <summary>The smoke's tint as drawn after a start with these words.</summary>
        static Color Smoke(params string[] words)
        {
            // Smoke is always judged at night, 20 degrees under.
            Start(new[] { "flight", "sun=-20", "frames=30" }.Concat(words).ToArray());
            // The renderer checked is the game's own smoke trail; only its property block is
            // tinted.
            return Tint(Made<ParticleSystemRenderer>("fx_smokeTrail_light"));
        }

        [Fact]
        public void SmokeTakesTheLightOfTheNightAndTheFlame()
        {
            Color lit = Smoke();
            Assert.StartsWith("Smoke takes ", LitSmoke.Report);
            Assert.Contains(GUILayout.Shown, s => s.Contains("\nSmoke takes "));
            // Darker than the game draws it (0.5 grey) by night, its own alpha kept.
            Assert.InRange(lit.r, 0.03f, 0.45f);
            // The alpha must come through unchanged while the colour is darkened.
            Assert.Equal(0.4f, lit.a);
            // Without the engine's flame it is darker still.
            Assert.True(Smoke("engines=false").r < lit.r - 0.02f);
            // Off: as the game draws it, and nothing said.
            Assert.Equal(new Color(0f, 0f, 0f, 0f), Smoke("smoke=false"));
            // Switching smoke off also clears the report.
            Assert.Equal("", LitSmoke.Report);
        }

        /// <summary>The lamp's beam after a start with these words, or null.</summary>
        static MeshRenderer Beam(params string[] words)
        {
            Start(new[] { "flight", "frames=30" }.Concat(words).ToArray());
            // The beam is looked up by name, so it is null when no beam object was made.
            return Made<MeshRenderer>("Natural Light lamp beam");
        }

        [Fact]
        public void LampsBeamShowsInFogByNight()
        {
            MeshRenderer beam = Beam("sun=-20", "fog=0.6");
            Assert.Equal("spotlight", beam.transform.parent.name);
            Assert.True(beam.enabled);
            // The report must name exactly one beam and a whole-number percentage of fog's murk.
            Assert.Matches(@"^1 lamp beam in the air \((\d+)% of fog's murk\)$", CraftBeams.Report);
            // The number between '(' and '%' is parsed, and must be at least 5.
            Assert.True(int.Parse(CraftBeams.Report.Split('(')[1].Split('%')[0]) >= 5);
            // The beam's brightness lives on its shared material, not in a property block, so that
            // tint's red channel is the night reference.
            float night = beam.sharedMaterial.GetColor("_TintColor").r;
            // By day, hardly at all.
            Assert.InRange(Beam("sun=30", "fog=0.6").sharedMaterial.GetColor("_TintColor").r, 0f, 0.1f * night);
            // With lampbeams=false no beam object exists at all.
            Assert.Null(Beam("sun=-20", "fog=0.6", "lampbeams=false"));
            // on=false likewise leaves no beam object.
            Assert.Null(Beam("sun=-20", "fog=0.6", "on=false"));
            // Clean air: no beam, nothing said.
            Assert.False(Beam("sun=-20").enabled);
            Assert.Equal("", CraftBeams.Report);
        }

        [Fact]
        public void WeathersVeilOnTheCamerasFadingInAndOut()
        {
            Start("flight", "sun=-20", "fog=0.6", "frames=50");
            // After 50 frames the report shows a percentage from 40 to 59, so the veil is still
            // fading in.
            Assert.Matches(@"^Weather in the air: seeing \d+ m \((4|5)\d%\)\.$", WeatherVeil.Report);
            for (int i = 0; i < 60; i++) Player.Frame();
            // Sixty frames later the percentage is gone. The fade-in therefore ends somewhere
            // between 50 and 110 frames from the start.
            Assert.Matches(@"^Weather in the air: seeing \d+ m\.$", WeatherVeil.Report);
            Assert.Contains(GUILayout.Shown, s => s.Contains("\nWeather in the air: seeing "));
            Assert.True(Shader.GetGlobalVector("_WeatherVeilAir").x > 0f);
            // With both cameras present there is exactly one command buffer on each: before opaque
            // image effects on the near camera, and before all image effects on the far one.
            Assert.Single(World.Near.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque));
            Assert.Single(World.Far.GetCommandBuffers(CameraEvent.BeforeImageEffects));
            // The near camera must render depth, which the veil needs for each pixel's distance.
            Assert.True((World.Near.depthTextureMode & DepthTextureMode.Depth) != 0);

            // Without a far camera, a sheet laid before the near one, with the veil's own material for it.
            UnityEngine.Object.Destroy(World.Far.gameObject);
            // A few frames give the plug-in time to notice that the far camera is gone.
            for (int i = 0; i < 3; i++) Player.Frame();
            Assert.Empty(World.Near.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque));
            MeshRenderer sheet = Made<MeshRenderer>("Natural Light: the weather's veil, laid on");
            // An x of 1 in _VeilSheet tells the veil's material that it is drawing as a sheet.
            Assert.Equal(1f, sheet.sharedMaterial.GetVector("_VeilSheet").x);

            // The weather clears: the veil fades away.
            Weather.Clear();
            // The fade-out must finish within 110 frames.
            for (int i = 0; i < 110; i++) Player.Frame();
            Assert.Equal("", WeatherVeil.Report);
            Assert.Equal(0f, Shader.GetGlobalVector("_WeatherVeilAir").x);
            // The sheet is deactivated, not destroyed, so it can be shown again.
            Assert.False(sheet.gameObject.activeSelf);

            Start("flight", "sun=-20", "fog=0.6", "frames=30", "veil=false");
            Assert.Equal("", WeatherVeil.Report);
            Assert.Empty(World.Near.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque));
        }

        [Fact]
        public void WeathersVeilSaysWhyWithoutItsShader()
        {
            // The private statics tried and shader hold the veil's shader lookup between frames.
            FieldInfo tried = typeof(WeatherVeil).GetField("tried", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo shader = typeof(WeatherVeil).GetField("shader", BindingFlags.NonPublic | BindingFlags.Static);
            // The loaded shader is kept so that the finally block can put it back for later tests.
            object had = shader.GetValue(null);
            try
            {
                // frames=0 starts the flight without running any frames, so nothing is drawn yet.
                Start("flight", "sun=-20", "fog=0.6", "frames=0");
                // The root path now points at a folder that does not exist, so looking for the
                // shader finds nothing.
                KSPUtil.ApplicationRootPath = System.IO.Path.GetTempPath() + "no-game-" + Guid.NewGuid() + "/";
                tried.SetValue(null, false);
                // Clearing both fields makes the next frames look for the shader again.
                shader.SetValue(null, null);
                for (int i = 0; i < 5; i++) Player.Frame();
                Assert.Equal("No veil of weather: there is no shader for the weather's veil on Direct3D11 yet.", WeatherVeil.Report);
                // With no shader, no command buffer is laid on the near camera.
                Assert.Empty(World.Near.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque));
            }
            finally
            {
                // tried is set true only if a shader had been loaded; otherwise later tests look
                // for it afresh.
                tried.SetValue(null, had != null);
                shader.SetValue(null, had);
            }
        }

        [Fact]
        public void VisorMirrorsWhatIsRoundTheNearKerbal()
        {
            Start("flight", "sun=-20", "frames=10");
            Assert.Equal("Visors: Bill Kerman's mirrors what is round them.", Visors.Report);
            ReflectionProbe probe = Made<ReflectionProbe>("Natural Light visor probe");
            Renderer visor = World.Walker.GetComponentsInChildren<Renderer>(true).First(r => r.name == "visor");
            Assert.True(probe.enabled);
            // Both the probe and the camera sit at the visor's bounds centre, so the reflection is
            // taken from the head.
            Assert.Equal(visor.bounds.center, probe.transform.position);
            Assert.Equal(TextureDimension.Cube, ((RenderTexture)probe.customBakedTexture).dimension);
            Camera eye = Made<Camera>("Natural Light visor camera");
            // The visor camera is disabled, yet its pre-culls are what the counting below sees
            // drawing into the cubes.
            Assert.False(eye.enabled);
            Assert.Equal(visor.bounds.center, eye.transform.position);

            // A cube is shown only once every face has been drawn into it since it was last shown.
            Start("flight", "sun=-20", "frames=0");
            var into = new Dictionary<Texture, int>();
            // Each pre-cull of the visor camera adds one to the count for the texture it is about
            // to draw into.
            Camera.CameraCallback count = c => { if (c.name == "Natural Light visor camera") into[c.targetTexture] = into.GetValueOrDefault(c.targetTexture) + 1; };
            Texture showing = null;
            int full = 0, swaps = 0;
            // The hook is removed in finally, so a failing assert does not leave it counting in
            // later tests.
            Camera.onPreCull += count;
            try
            {
                for (int i = 0; i < 150; i++)
                {
                    Player.Frame();
                    // The null-conditional gives null for any frame without a probe.
                    Texture now = Made<ReflectionProbe>("Natural Light visor probe")?.customBakedTexture;
                    // Only frames where the probe switches to a different cube are checked.
                    if (now == showing) continue;
                    // The first swap fixes the full count n; every later cube shown must also have
                    // been drawn into exactly n times.
                    if (full == 0) full = into[now]; else Assert.Equal(full, into[now]);
                    // The newly shown cube's count restarts at 0, so its next showing counts only
                    // draws made after this one.
                    into[now] = 0; showing = now; swaps++;
                }
            }
            finally { Camera.onPreCull -= count; }
            // In 150 frames the cubes must swap at least three times, so the check above ran more
            // than once.
            Assert.True(swaps >= 3);

            // Too far off: no mirror made.
            Start("flight", "sun=-20", "frames=0");
            Vector3 head = World.Walker.GetComponentsInChildren<Renderer>(true).First(r => r.name == "visor").bounds.center;
            // The camera stands about 51 m from the head (the root of 30² + 10² + 40² = 2600) and
            // looks straight at it.
            World.Near.transform.position = head + new Vector3(-30f, 10f, -40f);
            World.Near.transform.rotation = Quaternion.LookRotation(head - World.Near.transform.position);
            for (int i = 0; i < 10; i++) Player.Frame();
            // At that distance the report gives the reason, and no probe is made.
            Assert.Equal("Visors: Bill Kerman's too far off to be worth it.", Visors.Report);
            Assert.Null(Made("Natural Light visor probe"));

            Start("flight", "sun=-20", "frames=10", "visors=false");
            Assert.Equal("", Visors.Report);
            Assert.Null(Made("Natural Light visor probe"));
        }

        /// <summary>A part at x along the craft's span, its model a shown box of that size; with a wing module of that lift unless kind is "".</summary>
        static Part Piece(Vessel v, float x, Vector3 size, string kind, float lift)
        {
            GameObject go = new GameObject("part");
            go.transform.SetParent(v.transform, false);
            go.transform.localPosition = new Vector3(x, 0f, 0f);
            Part p = go.AddComponent<Part>();
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            // A mesh made of the two corners ±size/2 is enough to give bounds of exactly that
            // size.
            Mesh box = new Mesh { vertices = new[] { -size / 2f, size / 2f } };
            box.RecalculateBounds();
            model.AddComponent<MeshFilter>().sharedMesh = box;
            model.AddComponent<MeshRenderer>();
            // "fixed" adds a lifting surface and "control" a control surface; "" adds neither, as
            // for the fuselage.
            if (kind == "fixed") go.AddComponent<ModuleLiftingSurface>().deflectionLiftCoeff = lift;
            if (kind == "control") go.AddComponent<ModuleControlSurface>().deflectionLiftCoeff = lift;
            v.parts.Add(p);
            return p;
        }

        /// <summary>
        /// The 1 × 1 × 4 fuselage sits at 0, with wings of width wide at ±away. In the first row
        /// the tips reach 3 + 5/2 = 5.5 m out; in the last they reach 1 + 1/2 = 1.5 m, a 3 m span.
        /// </summary>
        [Theory]
        [InlineData("fixed", 1.0f, 3f, 5f, true)]      // a wing each side, tips 5.5 m out: winged
        [InlineData("control", 1.0f, 3f, 5f, false)]   // control surfaces only: no wings
        [InlineData("fixed", 0.7f, 3f, 5f, false)]     // too little lift between them
        [InlineData("fixed", 1.0f, 1f, 1f, false)]     // a span of 3 m: too short
        public void WingedCraftHaveFixedLiftingWingsBothSides(string kind, float lift, float away, float wide, bool winged)
        {
            Vessel v = new GameObject("craft").AddComponent<Vessel>();
            Piece(v, 0f, new Vector3(1f, 1f, 4f), "", 0f);
            Piece(v, -away, new Vector3(wide, 0.2f, 1f), kind, lift);
            Piece(v, away, new Vector3(wide, 0.2f, 1f), kind, lift);
            NavLights nav = new GameObject("nav").AddComponent<NavLights>();
            // Make returns null for a craft it does not count as winged.
            Assert.Equal(winged, Run(nav, "Make", v) != null);
        }

        [Theory]
        [InlineData("SolidFuel", 1f, 0.84f, 0.58f, 1.25f)]
        [InlineData("XenonGas", 0.45f, 0.80f, 1f, 0.5f)]
        [InlineData("MonoPropellant", 1f, 0.92f, 0.78f, 0.6f)]
        [InlineData("LiquidFuel IntakeAir", 1f, 0.62f, 0.32f, 0.45f)]
        [InlineData("LiquidFuel", 1f, 0.50f, 0.25f, 0.7f)]
        [InlineData("LiquidFuel Oxidizer", 1f, 0.70f, 0.40f, 1f)]
        public void FlameColourAndStrengthByPropellant(string burns, float r, float g, float b, float bright)
        {
            ModuleEngines engine = new GameObject("engine").AddComponent<ModuleEngines>();
            foreach (string name in burns.Split(' ')) engine.propellants.Add(new Propellant { name = name });
            // The second element starts at 0; after the call it holds the brightness written back
            // through the method's out parameter.
            object[] args = { engine, 0f };
            Color tint = (Color)Run(typeof(EngineLamps), "TintOf", args);
            Assert.Equal(new Color(r, g, b), tint);
            Assert.Equal(bright, (float)args[1], 3);
        }

        /// <summary>
        /// The body's centre lies 600000 m under the origin, and it becomes the current main body,
        /// which Dispose clears.
        /// </summary>
        static CelestialBody Airy()
        {
            CelestialBody body = new GameObject("Kerbin").AddComponent<CelestialBody>();
            body.atmosphere = true;
            body.transform.position = new Vector3(0f, -600000f, 0f);
            FlightGlobals.currentMainBody = body;
            return body;
        }

        [Theory]
        [InlineData(260f, 0f, 0f, 0.75f)]          // by the seeing
        [InlineData(100000f, 1f, 0.5f, 0.9f)]      // rain with snow
        [InlineData(100000f, 0.6f, 0f, 0.3f)]      // rain alone
        public void MurkFromTheWeather(float seeing, float rain, float snow, float murk)
        {
            Airy();
            Weather.Set(new WeatherHere { Seeing = seeing, Rain = rain, Snow = snow }, WeatherShade.Clear);
            CraftBeams beams = new GameObject("beams").AddComponent<CraftBeams>();
            Assert.Equal(murk, (float)Run(beams, "Murk", Vector3.zero), 4);
        }

        [Fact]
        public void MurkWithoutWeatherIsTheLeastAndIsAskedOnceASecond()
        {
            Airy();
            CraftBeams beams = new GameObject("beams").AddComponent<CraftBeams>();
            // With no weather set, murk is 0.
            Assert.Equal(0f, (float)Run(beams, "Murk", Vector3.zero));
            Weather.Set(new WeatherHere { Seeing = 260f }, WeatherShade.Clear);
            // Weather set just now is not read yet: the last answer is still used.
            Assert.Equal(0f, (float)Run(beams, "Murk", Vector3.zero));
            // After 51 frames the once-a-second refresh has run, and the new weather gives 0.75.
            for (int i = 0; i < 51; i++) Player.Frame();
            Assert.Equal(0.75f, (float)Run(beams, "Murk", Vector3.zero), 4);
        }

        [Theory]
        [InlineData("fog", 100f, 12f, true)]       // fog 100 m deep
        [InlineData("shallow", 300f, 75f, true)]   // shallow low cloud, its top 300 m
        [InlineData("thick", 200f, 100f, true)]    // thick low cloud, at least 200 m
        [InlineData("rain", 800f, 200f, false)]    // rain under a cloud base at 800 m
        [InlineData("clear", 1500f, 150f, true)]   // none of those
        public void VeilsTopAndSoftnessFromTheWeather(string kind, float top, float soft, bool lidLit)
        {
            CelestialBody body = Airy();
            WeatherHere w = new WeatherHere { Seeing = 5000f };
            if (kind == "fog") { w.Fog = 0.5f; w.FogDeep = 100f; }
            if (kind == "shallow") w.Low = new CloudLayer { Cover = 0.5f, Top = 300f, Kind = CloudKind.Shallow };
            if (kind == "thick") w.Low = new CloudLayer { Cover = 0.5f, Top = 100f, Kind = CloudKind.Thick };
            if (kind == "rain") { w.Rain = 0.5f; w.Low = new CloudLayer { Cover = 0.3f, Base = 800f, Kind = CloudKind.Stratus }; }
            Weather.Set(w, WeatherShade.Clear);
            WeatherVeil veil = new GameObject("veil").AddComponent<WeatherVeil>();
            // The eye is 10 m above the origin.
            Run(veil, "Look", body, new Vector3(0f, 10f, 0f));
            Assert.Equal(top, Field<float>(veil, "top"), 2);
            Assert.Equal(soft, Field<float>(veil, "soft"), 2);
            Assert.Equal(lidLit, Field<bool>(veil, "lidLit"));
        }

        [Fact]
        public void VeilsHazeOvercastSnowAndDustFromTheWeather()
        {
            CelestialBody body = Airy();
            // An ocean with terrain at -200 m everywhere puts the ground under the sea.
            body.ocean = true;
            body.pqsController = body.gameObject.AddComponent<PQS>();
            body.pqsController.height = (lat, lon) => -200.0;
            WeatherVeil veil = new GameObject("veil").AddComponent<WeatherVeil>();
            Vector3 eye = new Vector3(0f, 10f, 0f);
            // No weather: no haze.
            Run(veil, "Look", body, eye);
            // With no weather, sigma is 0.
            Assert.Equal(0f, Field<float>(veil, "sigma"));

            Weather.Set(new WeatherHere
            {
                Seeing = 1000f, Rain = 0.5f, Snow = 1.5f, Dust = 0.4f,
                Middle = new CloudLayer { Cover = 0.6f, Top = 5000f, Kind = CloudKind.Stratus },
                High = new CloudLayer { Cover = 1f, Top = 9000f, Kind = CloudKind.Cirrus },
            }, WeatherShade.Clear);
            Run(veil, "Look", body, eye);
            Assert.Equal(3.912f / 1000f - 0.0001304f, Field<float>(veil, "sigma"), 6);
            // Middle cover 0.6 leaves 0.4 open, full cirrus 0.65.
            Assert.Equal(0.74f, Field<float>(veil, "coverOver"), 4);
            // Snow was set to 1.5 and reads back as 1, so the field is held at 1 or below.
            Assert.Equal(1f, Field<float>(veil, "snow"));
            Assert.Equal(0.4f, Field<float>(veil, "dust"));
            // The sea floor under the sea is the sea: the haze stands 1500 m over it.
            Assert.Equal(0f, Field<float>(veil, "floor"));
            // The top is the floor plus 1500 m: 0 + 1500.
            Assert.Equal(1500f, Field<float>(veil, "top"));
        }
    }
}
