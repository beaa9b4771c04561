// The sky and ground light, the settings page and the light inside the craft: the jobs through the
// start's world, then the rules they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    public class DaylightTests : IDisposable
    {
        public void Dispose()
        {
            Player.Reset();
        }

        /// <summary>
        /// The start, as the program runs it, with these words (without the deep sky, whose
        /// worker threads would hold up the cockpits' rays).
        /// </summary>
        static void Start(params string[] words)
        {
            Program.Run(words.Append("deep=false").ToArray(), out _, out _);
            Assert.Empty(Player.Errors);
        }

        /// <summary>A camera's probe as it drew: straight up and straight down.</summary>
        static Color[] Drew(string camera)
        {
            Assert.Equal(AmbientMode.Custom, World.Seen[camera].Mode);
            return World.UpDown(World.Seen[camera].Probe);
        }

        // --- The jobs through the start's world ---------------------------------------------------

        [Fact]
        public void SettingsPageIsMadeOnceWithTheCommandLinesValuesAndShowsEveryReport()
        {
            Start("flight", "sun=30", "frames=30", "runway=false", "glow=1.5");
            Assert.Contains("LightAtStart", AddonLoader.Started);
            Assert.DoesNotContain("LightAtStart", World.AddonsAlive());
            Mod page = Assert.Single(Kit.Pages);
            // Every setting in order, under its heading, the advanced ones marked.
            string listing = "", under = "";
            foreach (Setting s in page.Entries)
            {
                if (s.Heading != under) listing += "| " + (under = s.Heading) + ": ";
                listing += s.Key + (s.Advanced ? "* " : " ");
            }
            Assert.Equal("on sky ground dark* rays* thrown* inside | The sun: through* shafts shaftlight veil golden shadows fine* "
                + "| Other worlds: worlds eyes farlights farcraft | Engines: engines enginelight smoke | Lamps: lampbeams navlights "
                + "| Launch sites: floods floodlight beams redlamps runway runwaylight windows windowlight | Kerbals: visors "
                + "| In the buildings: crew | Deep sky: deep skyglow skyseed* dusk "
                + "| Film: film punch glow eye eyeopens* eyecloses* eyemost* grain creases marks ", listing);
            Assert.Equal("False", page.Find("shafts").Faster);
            Daylight.Setup();
            Assert.Same(page, Kit.Find("Natural Light"));
            Assert.Same(page, Daylight.Page);

            Assert.False((bool)Daylight.Runway);
            Assert.Equal(1.5f, (float)Daylight.Glow);
            Assert.Equal("1.5", Daylight.Kept("glow"));
            Assert.Null(Daylight.Kept("eye"));

            // The panel: Daylight's report, then each other part's that has one, a line each.
            string[] others = { EngineLamps.Report, Floodlights.Report, RunwayLamps.Report, Surroundings.Report,
                SunShafts.Report, WeatherVeil.Report, LitSmoke.Report, FilmLook.Report };
            string[] lines = Assert.Single(GUILayout.Shown).Split('\n');
            Assert.StartsWith("Over Kerbin, the sun 30° up.  Sky ", lines[0]);
            Assert.Equal(others.Where(r => r.Length > 0), lines.Skip(1));
            Assert.True(lines.Length >= 5);
        }

        [Fact]
        public void SkyAndGroundLightTheCraftsCamerasAndTheMoonEclipsesTheSun()
        {
            Start("flight", "sun=30", "frames=150");
            string[] lines = GUILayout.Shown[0].Split('\n');
            Assert.StartsWith("Over Kerbin, the sun 30° up.  Sky ", lines[0]);
            // 1.6 m over flat ground with nothing higher within 400 m: the 32 rays below meet it, none above.
            Assert.Contains(lines, l => l.StartsWith("By rays: 100% of the sky overhead open, 32 of 64 rays meet something within 400 m, "));
            // The craft's cameras draw with the probe, the sky's blue above the ground's light; the rest the game's own.
            Color[] near = Drew("Camera 00");
            Assert.Equal(near, Drew("Camera 01"));
            Assert.True(near[0].b > near[0].r && near[0].g > 1.5f * near[1].g);
            Assert.Equal(AmbientMode.Skybox, World.Seen["GalaxyCamera"].Mode);
            // The sun through the air: warmer, and its shadows full.
            Color sun = World.SunLight.color;
            Assert.True(sun.r > sun.g && sun.g > sun.b);
            Assert.Equal(1f, World.SunLight.shadowStrength);

            // The moon put in front of the sun hides the share of its disc it covers.
            Vector3 toSun = ((Vector3)(World.Star.position - (Vector3d)World.Place)).normalized;
            World.Moon.transform.position = World.Place + toSun * 2.0e7f;
            Player.Frame();
            double covered = Math.Pow(Math.Asin(World.Moon.Radius / 2.0e7) / Math.Asin(World.Star.Radius / (World.Star.position - (Vector3d)World.Place).magnitude), 2);
            Assert.Equal("Mun", Eclipse.By);
            Assert.Equal(1.0 - covered, World.SunLight.color.g / sun.g, 2);

            // Off: the game's own light back.
            Kit.Keep("Natural Light", "on", "false");
            Player.Frame();
            Assert.Equal(AmbientMode.Skybox, World.Seen["Camera 00"].Mode);
            Assert.Equal(Color.white, World.SunLight.color);
            Assert.Equal(0.85f, World.SunLight.shadowStrength);
            Assert.Empty(Player.Errors);

            // In the editors there is no place under the sky: the game's own light.
            Start("editor", "sun=30", "frames=5");
            Assert.False(Daylight.Near);
            Assert.Equal(AmbientMode.Skybox, World.Seen["Main Camera"].Mode);
        }

        [Fact]
        public void TheCockpitIsLitThroughItsWindowsFromOutside()
        {
            // A fresh session for the cockpits: their kinds are worked out once a session, and the
            // fresh world's clock starts again from 0.
            Cockpits.Forget();
            typeof(Cockpits).GetField("lookedAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -10f);
            Start("flight", "sun=30", "frames=0", "view=iva");
            for (Stopwatch clock = Stopwatch.StartNew(); !Cockpits.Said().Contains("window's lamp") && clock.Elapsed.TotalSeconds < 30;)
                Player.Frame();
            Player.Frame();
            Assert.Empty(Player.Errors);
            // The scan found the cabin's two openings (in its +y and +x walls) and hung a lamp in each.
            Assert.Contains("cockpitInternal: 24 surfaces, 1 eye(s), ", Cockpits.Said());
            Assert.Contains(" 2 window(s) [", Cockpits.Said());
            Light[] lamps = UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.name == "Natural Light: the light in at a window").ToArray();
            Assert.Equal(2, lamps.Length);
            foreach (Light lamp in lamps)
            {
                Assert.Equal("Cockpit interior", lamp.transform.parent.name);
                // Lit in the colour of the sky they look at (the big one up at the nose, eastwards).
                Assert.True(lamp.enabled && lamp.intensity > 0.05f && lamp.color.b > lamp.color.r);
            }
            // The cockpit's probe (not the flat cabin one): the sun in at its windows and the sky's light
            // over the cabin's own glow.
            Color[] cabin = Drew("InternalCamera");
            Daylight daylight = Assert.Single(UnityEngine.Object.FindObjectsOfType<Daylight>());
            var flat = (SphericalHarmonicsL2)typeof(Daylight).GetField("insideProbe", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(daylight);
            Assert.NotEqual(World.UpDown(flat)[0], cabin[0]);
            Assert.True(cabin[0].r > 2f * new Color(0.115f, 0.105f, 0.095f).linear.r);
            Light ivaSun = Assert.Single(UnityEngine.Object.FindObjectsOfType<IVASun>()).GetComponent<Light>();
            Assert.Equal(World.SunLight.color, ivaSun.color);

            // Not inside: the cabin left to the game.
            Kit.Keep("Natural Light", "inside", "false");
            Player.Frame();
            Assert.All(lamps, l => Assert.False(l.enabled));
            Assert.Equal(AmbientMode.Skybox, World.Seen["InternalCamera"].Mode);
            Assert.Equal(Color.white, ivaSun.color);
        }

        // --- The rules ---------------------------------------------------------------------------

        [Theory]
        [InlineData(60f, true, true)]
        [InlineData(2f, true, false)]
        [InlineData(-30f, false, false)]
        public void ProbeSplitsSkyAndGroundBySunHeight(float sun, bool sky, bool ground)
        {
            Start("spacecentre", "sun=" + sun.ToString(System.Globalization.CultureInfo.InvariantCulture), "frames=30", "worlds=0");
            Color[] drew = Drew("Camera 00");
            // The least light, blue by night: all there is in the dark.
            float least = 0.09f;
            Color floor = (sun < 0f ? new Color(0.72f * least, 0.9f * least, 1.18f * least) : new Color(least, least, least)).linear;
            Color above = drew[0] - floor, below = drew[1] - floor;
            Assert.Equal(sky, above.g > 0.01f);
            Assert.Equal(ground, below.g > 0.35f * above.g);
            if (sky) Assert.True(above.b > above.r);
            if (ground) Assert.True(below.g > 1.5f * below.r);
            if (!sky) Assert.True(Mathf.Abs(drew[0].b - floor.b) + Mathf.Abs(drew[1].r - floor.r) < 1e-4f);
        }

        [Fact]
        public void CloudsDimTheSunOnlyWhileTheCraftsCamerasDraw()
        {
            // Low cloud over nine tenths of the sky lets 1 - 0.9 * 0.9 of the sun through.
            Start("flight", "sun=30", "frames=10", "low=0.9");
            Light cabinSun = Assert.Single(UnityEngine.Object.FindObjectsOfType<IVASun>()).GetComponent<Light>();
            Assert.Equal(0.19f * 0.9f, cabinSun.intensity, 4);
            Assert.Equal(1f, World.SunLight.intensity);
            Assert.True(Daylight.Clouded > 0f);
        }

        [Fact]
        public void CockpitRaysFindTheOneOpeningOfABox()
        {
            // A 2 m box turned and moved away, open only through a 0.8 m square in its +z wall, which
            // glass, a depth mask and a kerbal's body stand in front of (none of them walls); two
            // seats 0.1 m apart, one with a kerbal's eye, one bare.
            GameObject box = new GameObject("box cockpit");
            InternalModel model = box.AddComponent<InternalModel>();
            model.internalName = "box " + Guid.NewGuid();
            var v = new List<Vector3>();
            var t = new List<int>();
            void Rect(Vector3 c, Vector3 a, Vector3 b)
            {
                int n = v.Count;
                v.AddRange(new[] { c - a - b, c + a - b, c + a + b, c - a + b });
                t.AddRange(new[] { n, n + 1, n + 2, n, n + 2, n + 3 });
            }
            void Piece(string name, Transform under, string shader, Action shape)
            {
                v.Clear(); t.Clear(); shape();
                GameObject go = new GameObject(name);
                go.transform.SetParent(under, false);
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = v.ToArray(), triangles = t.ToArray() };
                Shader.Known.Add(shader);
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader));
            }
            Vector3 x = Vector3.right, y = Vector3.up, z = Vector3.forward;
            Piece("walls", box.transform, "KSP/Bumped Specular", () =>
            {
                Rect(x, y, z); Rect(-x, y, z); Rect(y, x, z); Rect(-y, x, z); Rect(-z, x, y);
                Rect(z + y * 0.7f, x, y * 0.3f); Rect(z - y * 0.7f, x, y * 0.3f);
                Rect(z + x * 0.7f, x * 0.3f, y * 0.4f); Rect(z - x * 0.7f, x * 0.3f, y * 0.4f);
            });
            Piece("glass", box.transform, "KSP/Alpha/Translucent", () => Rect(z * 0.99f, x * 0.4f, y * 0.4f));
            Piece("mask", box.transform, "KSP/DepthMask", () => Rect(z * 0.98f, x * 0.4f, y * 0.4f));
            GameObject pilot = new GameObject("pilot");
            pilot.transform.SetParent(box.transform, false);
            Kerbal kerbal = pilot.AddComponent<Kerbal>();
            kerbal.eyeTransform = pilot.transform;
            Piece("body", pilot.transform, "KSP/Bumped Specular", () => Rect(z * 0.5f, x * 0.3f, y * 0.3f));
            GameObject seat = new GameObject("seat");
            seat.transform.SetParent(box.transform, false);
            seat.transform.localPosition = new Vector3(0.1f, -0.37f, 0f);
            model.seats.Add(new InternalSeat { seatTransform = pilot.transform, kerbalRef = kerbal });
            model.seats.Add(new InternalSeat { seatTransform = seat.transform });
            box.transform.position = new Vector3(5f, 3000f, 0f);
            box.transform.rotation = Quaternion.Euler(0f, 90f, 30f);

            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            Type openings = typeof(Cockpits).GetNestedType("Openings", BindingFlags.NonPublic);
            object found = Activator.CreateInstance(openings);
            object job = typeof(Cockpits).GetMethod("Gather", hidden).Invoke(null, new[] { model, found });
            typeof(Cockpits).GetMethod("Find", hidden).Invoke(null, new[] { job });

            Array windows = (Array)openings.GetField("Windows").GetValue(found);
            object window = Assert.Single(windows.Cast<object>());
            Type w = window.GetType();
            // It looks out along +z, takes up about the square's 0.554 sr of the view, and lies in the wall.
            Assert.True(Vector3.Dot((Vector3)w.GetField("Out").GetValue(window), z) > 0.99f);
            Assert.InRange((float)w.GetField("Seen").GetValue(window), 0.47f, 0.64f);
            Assert.InRange(((Vector3)w.GetField("At").GetValue(window)).z, 0.9f, 1.2f);
            Assert.InRange((float)openings.GetField("Open").GetValue(found), 0.47f, 0.64f);
        }
    }
}
