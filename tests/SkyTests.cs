// The sky: the deep sky over the galaxy cube, the stars coming out at dusk, far worlds and craft as
// points of light; and the rules they rest on (the twilight table, a far body's magnitude, the
// deep sky from its seed).
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Keystone;
using NaturalLight;
using NaturalLight.Example;
using UnityEngine;
using Xunit;

namespace NaturalLight.Tests
{
    public class SkyTests : IDisposable
    {
        public void Dispose() { Player.Reset(); }

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>The galaxy cube's faces (the game's own renderers).</summary>
        static Renderer[] Faces()
        {
            return World.Cube.GetComponentsInChildren<Renderer>(true).Where(r => !r.name.StartsWith("Natural Light")).ToArray();
        }

        /// <summary>The colour a face is shown in: its property block's _Color, or null when the block is empty.</summary>
        static Color? Shown(Renderer face)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            face.GetPropertyBlock(block);
            return block.isEmpty ? (Color?)null : block.GetColor("_Color");
        }

        /// <summary>The deep sky's meshes drawn for a camera in the last frame.</summary>
        static Graphics.DrawnMesh[] DeepDrawn(Camera cam)
        {
            return Graphics.Drawn.Where(d => d.camera == cam && d.properties != null && d.properties.GetTexture("_MainTex") != null
                && d.properties.GetTexture("_MainTex").name.StartsWith("Natural Light deep sky")).ToArray();
        }

        // --- The jobs, through the start's world ---------------------------------------------------

        [Fact]
        public void DeepSkyIsWorkedOutAsideThenDrawnOverEachFaceForTheSkyCamera()
        {
            Program.Run(new[] { "flight", "sun=-20", "frames=1" }, out _, out _);
            Assert.Equal("The deep sky is being worked out.", DeepSky.Report);
            Assert.Empty(DeepDrawn(World.GalaxyCamera));

            // The six faces take some seconds on the thread pool; frames go on meanwhile.
            Stopwatch clock = Stopwatch.StartNew();
            while (DeepSky.Report.Length > 0 && clock.Elapsed.TotalSeconds < 180)
            {
                Thread.Sleep(100);
                Player.Frame();
            }
            Player.Frame();
            Assert.Equal("", DeepSky.Report);
            Assert.Empty(Player.Errors);
            Graphics.DrawnMesh[] drawn = DeepDrawn(World.GalaxyCamera);
            Assert.Equal(6, drawn.Length);
            Assert.All(drawn, d => Assert.Equal(World.Galaxy, d.layer));
            Assert.Empty(DeepDrawn(World.Near));          // "Camera 00" does not draw the galaxy's layer
            float tint = drawn[0].properties.GetColor("_TintColor").r;
            Assert.True(tint > 0.05f, "tint " + tint);

            // Brighter by skyglow; deep=false gives the game's own sky back.
            Kit.Keep("Natural Light", "skyglow", "2");
            Player.Frame();
            Assert.Equal(2f * tint, DeepDrawn(World.GalaxyCamera)[0].properties.GetColor("_TintColor").r, 3);
            Kit.Keep("Natural Light", "deep", "false");
            Player.Frame();
            Assert.Empty(DeepDrawn(World.GalaxyCamera));
        }

        [Fact]
        public void StarsComeOutAtDuskByTheSunAndTheAirAndAreLeftAloneWithoutDusk()
        {
            // Four degrees under (4.07 at the camera, 700 m west), on the ground: Kept(-4.07) = 0.0406,
            // dimmed by one air (x 10^-0.1), gamma-encoded: 0.210 of the way from the cube's min (0) to
            // its max (0.6, which the film look would move).
            Program.Run(new[] { "flight", "sun=-4", "frames=2", "deep=false", "film=false" }, out _, out _);
            Assert.Empty(Player.Errors);
            Renderer[] faces = Faces();
            Assert.Equal(6, faces.Length);
            Assert.All(faces, f => Assert.Equal(0.6f * 0.210f, Shown(f).Value.r, 3));

            // With dusk off nothing is written over the game's own colour.
            foreach (Renderer f in faces) f.SetPropertyBlock(null);
            Kit.Keep("Natural Light", "dusk", "false");
            Player.Frame();
            Assert.All(faces, f => Assert.Null(Shown(f)));

            // Above the air nothing is written either: in space the galaxy is as the game has it.
            Kit.Keep("Natural Light", "dusk", "true");
            World.Near.transform.position += Vector3.up * 80000f;
            Player.Frame();
            Assert.All(faces, f => Assert.Null(Shown(f)));

            // Back down, the sun 5 degrees up and in view: the glare eases in (6% of the way a
            // frame) to take 60% off.
            World.Near.transform.position -= Vector3.up * 80000f;
            World.Star.transform.position = World.Place + new Vector3(0.996f, 0.087f, 0f) * 13599840256f;
            World.Near.transform.rotation = Quaternion.LookRotation(new Vector3(0.996f, 0.087f, 0f));
            Player.Frame();
            float first = Shown(faces[0]).Value.r;
            for (int i = 0; i < 100; i++) Player.Frame();
            Assert.InRange(Shown(faces[0]).Value.r / first, 0.40f, 0.43f);
        }

        [Fact]
        public void FarWorldsShineAsPointsOnTheSkyCameraUntilTheSkyIsTooBright()
        {
            Program.Run(new[] { "flight", "sun=-20", "frames=4", "deep=false" }, out _, out _);
            Assert.Empty(Player.Errors);
            // Minmus, Duna and the relay 400 km up: the Mun is drawn by the game (over 3 rows across).
            Assert.Equal("Far lights: 3 points of light in the sky.", FarLights.Report);
            GameObject shown = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Single(m => m.name == "Natural Light far lights").gameObject;
            Assert.True(shown.activeSelf);
            Assert.Equal(World.Galaxy, shown.layer);
            Assert.Equal(World.GalaxyCamera.transform.position, shown.transform.position);
            Mesh mesh = shown.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(3, mesh.colors32.Where((c, i) => i % 8 == 0 && c.r > 0).Count());
            Kit.Keep("Natural Light", "farcraft", "false");
            Player.Frame();
            Assert.Equal("Far lights: 2 points of light in the sky.", FarLights.Report);

            // Not in the map view.
            MapView.MapIsEnabled = true;
            Player.Frame();
            Assert.Equal("", FarLights.Report);
            Assert.False(shown.activeSelf);
            MapView.MapIsEnabled = false;

            Kit.Keep("Natural Light", "farcraft", "true");
            Player.Frame();
            Assert.Equal("Far lights: 3 points of light in the sky.", FarLights.Report);
            // The sun 70 degrees under: the relay is in the home world's shadow.
            World.Star.transform.position = World.Place + new Vector3(0.342f, -0.94f, 0f) * 13599840256f;
            Player.Frame();
            Assert.Equal("Far lights: 2 points of light in the sky.", FarLights.Report);

            // The sun high: the dusk keeps the stars in, and the points with them.
            World.Star.transform.position = World.Place + new Vector3(0.5f, 0.87f, 0f) * 13599840256f;
            Player.Frame();
            Assert.Equal("Far lights: the stars are out (the sky too bright).", FarLights.Report);
            Assert.False(shown.activeSelf);

            Kit.Keep("Natural Light", "farlights", "false");
            Player.Frame();
            Assert.Equal("", FarLights.Report);
        }

        // --- The rules -----------------------------------------------------------------------------

        [Theory]
        [InlineData(30f, 0.00003f)]      // above the table: its least
        [InlineData(5f, 0.00189f)]       // a third of the way from 0 to 15: 0.015^(2/3) 0.00003^(1/3)
        [InlineData(-25f, 1f)]           // past -18: whole
        public void TwilightTableIsInterpolatedInLogsBetweenItsRows(float sunHigh, float share)
        {
            MethodInfo kept = typeof(Twilight).GetMethod("Kept", Any);
            float got = (float)kept.Invoke(null, new object[] { sunHigh });
            Assert.InRange(got / share, 0.995f, 1.005f);
        }

        [Fact]
        public void FarBodyMagnitudeFollowsSizeDistancePhaseAndShade()
        {
            Player.Reset();
            FarLights lights = new GameObject("far").AddComponent<FarLights>();
            foreach (string f in new[] { "scale", "stars", "fine" }) typeof(FarLights).GetField(f, Any).SetValue(lights, 1f);
            CelestialBody sun = Body(Vector3.zero, 261600000.0, null);
            const double year = 1e10;
            Vector3d at = new Vector3d(year, 0, 0);
            // The body itself (as Work passes it), going round a world off to one side.
            CelestialBody round = Body(new Vector3(0f, 0f, 2e9f), 6e5, sun), parent = Body(at, 1e5, round);

            // Seen from the sun's side, full: flux 0.667 (r/d)^2 with r/d = 1e-3 gives -26.74 + 15.44.
            float full = Mag(lights, Vector3.right, at, 1e8, 1e5, parent, sun, year).Value;
            Assert.Equal(-11.30f, full, 2);
            // Twice as far: (r/d)^2 a quarter, 5 log10 2 fainter; twice the size: as much brighter.
            Assert.Equal(full + 1.505f, Mag(lights, Vector3.right, at, 2e8, 1e5, parent, sun, year).Value, 2);
            Assert.Equal(full - 1.505f, Mag(lights, Vector3.right, at, 1e8, 2e5, parent, sun, year).Value, 2);
            // Twice as far from the star as the home world's year: a quarter of the light.
            Assert.Equal(full + 1.505f, Mag(lights, Vector3.right, at, 1e8, 1e5, parent, sun, 0.5 * year).Value, 2);
            // Half lit (seen from the side): the lit share 1/pi, 2.5 log10 pi fainter; from behind, nothing.
            Assert.Equal(full + 1.243f, Mag(lights, Vector3.forward, at, 1e8, 1e5, parent, sun, year).Value, 2);
            Assert.Null(Mag(lights, Vector3.left, at, 1e8, 1e5, parent, sun, year));
            // The world it goes round between it and the star: in the dark.
            round.transform.position = new Vector3(5e9f, 0f, 0f);
            round.Radius = 5e8;
            Assert.Null(Mag(lights, Vector3.right, at, 1e8, 1e5, parent, sun, year));
        }

        [Fact]
        public void DeepSkyFromOneSeedIsAlwaysTheSameAndFromAnotherIsAnother()
        {
            // One face of the sky, small, through the code's own plan; the galaxy's heart straight ahead.
            Color32[] a = Face(7), b = Face(7), c = Face(8);
            Assert.Equal(a, b);
            Assert.NotEqual(a, c);
            Assert.Contains(a, p => p.r > 40);       // nebulae and stars, not a black picture
        }

        static Color32[] Face(int seed)
        {
            Type plan = typeof(DeepSky).GetNestedType("Plan", BindingFlags.NonPublic);
            object made = Activator.CreateInstance(plan, seed, Vector3.up, Vector3.forward);
            return (Color32[])plan.GetMethod("Draw").Invoke(made,
                new object[] { new Vector3(-1f, -1f, 1f), new Vector3(2f, 0f, 0f), new Vector3(0f, 2f, 0f), 48 });
        }

        static CelestialBody Body(Vector3 at, double radius, CelestialBody parent)
        {
            GameObject go = new GameObject("body");
            go.transform.position = at;
            CelestialBody b = go.AddComponent<CelestialBody>();
            b.Radius = radius;
            b.referenceBody = parent != null ? parent : b;
            return b;
        }

        /// <summary>FarLights.Add for a white body seen along 'way', the magnitude it gets, or null when it gives no point.</summary>
        static float? Mag(FarLights lights, Vector3 way, Vector3d at, double far, double radius, CelestialBody parent, CelestialBody sun, double year)
        {
            IList points = (IList)typeof(FarLights).GetField("points", Any).GetValue(lights);
            points.Clear();
            typeof(FarLights).GetMethod("Add", Any).Invoke(lights, new object[]
            {
                "far", way, at, far, radius, Color.white, parent, sun, Vector3.up, -1d, 0f, 0.1f, year, false, true,
            });
            return points.Count == 0 ? null : (float?)(float)points[0].GetType().GetField("Mag").GetValue(points[0]);
        }
    }
}
