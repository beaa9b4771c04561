// The space centre by night: runway lamps, red lamps on tall buildings, floodlights; and the rules
// they rest on (where a glow map is bright, a building's roof, the floodlight's mesh file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Keystone;
using NaturalLight;
using NaturalLight.Example;
using UnityEngine;
using Xunit;

namespace NaturalLight.Tests
{
    public class SpaceCentreTests : IDisposable
    {
        public void Dispose() { Player.Reset(); }

        // --- The jobs, through the start's world ---------------------------------------------------

        [Theory]
        [InlineData("runway=true", true)]
        [InlineData("runway=false", false)]
        public void RunwayLampsLightTheGroundByTheirOwnClockAndTheCraftNearThem(string runway, bool lit)
        {
            // At sunset the centre's clocks say 3/7 lit (the sun alone would say 0.6).
            Program.Run(new[] { "flight", "deep=false", "sun=0", "frames=140", runway }, out _, out _);

            Assert.Empty(Player.Errors);
            var rig = Find("Natural Light runway lamps at Runway/runway_lights");
            var near = Find("Natural Light runway lamp 0");
            if (!lit)
            {
                Assert.Equal("", RunwayLamps.Report);
                Assert.Null(rig);
                Assert.True(near == null || !near.GetComponent<Light>().enabled);
                return;
            }
            Assert.Equal("Runway lamps lighting the ground: 162.", RunwayLamps.Report);
            // The pools lie on the ground (the runway's top at 0.1 m, the grass at 0), lifted 0.35 m.
            var pools = rig.Find("Natural Light runway lamps' pools").GetComponent<MeshFilter>().sharedMesh;
            Assert.NotEmpty(pools.vertices);
            for (int i = 0; i < pools.vertices.Length; i++)
                if (pools.colors[i].a > 0) Assert.InRange(rig.TransformPoint(pools.vertices[i]).y, 0.3f, 0.5f);
            // Each halo card is turned to the camera: its sides along the camera's right and up.
            var halo = rig.Find("Natural Light runway lamps' glow").GetComponent<MeshFilter>().sharedMesh.vertices;
            var eye = World.Near.transform;
            Assert.Equal(1f, Vector3.Dot((halo[1] - halo[0]).normalized, eye.right), 3);
            Assert.Equal(1f, Vector3.Dot((halo[3] - halo[0]).normalized, eye.up), 3);
            // The lamps by the craft give real light, as bright as the clock says.
            var light = near.GetComponent<Light>();
            Assert.True(light.enabled);
            Assert.Equal(1.1f * 3f / 7f, light.intensity, 2);
            Assert.InRange((near.position - World.Craft.CoM).magnitude, 0f, 50f);
        }

        [Theory]
        [InlineData("redlamps=true", true)]
        [InlineData("redlamps=false", false)]
        public void RedLampsStandOnTheCornersOfTheTallBuildingsRoofsAtNight(string redlamps, bool lit)
        {
            Program.Run(new[] { "spacecentre", "deep=false", "sun=-20", "frames=160", redlamps }, out _, out _);

            Assert.Empty(Player.Errors);
            var vab = Find("VehicleAssemblyBuilding");
            var lamps = Enumerable.Range(0, vab.childCount).Select(i => vab.GetChild(i))
                .Where(c => c.name == "Natural Light beacon on VehicleAssemblyBuilding").ToList();
            if (!lit)
            {
                Assert.Equal("", Beacons.Report);
                Assert.Empty(lamps);
                return;
            }
            // The mod's own lamps and rigs under the runway and the pad are not measured as theirs.
            Assert.Equal("Buildings: VehicleAssemblyBuilding 80 m: 4 flashing; Administration 45 m: 4 steady; TrackingStation 25 m; Runway 1 m; LaunchPad 49 m: 1 steady", Beacons.Report);
            // The building is 60 x 80 x 40 m: a lamp on each corner of its roof.
            Assert.Equal(4, lamps.Count);
            foreach (var x in new[] { -30f, 30f })
                foreach (var z in new[] { -20f, 20f })
                    Assert.Contains(lamps, l => (l.localPosition - new Vector3(x, 80.4f, z)).magnitude < 0.01f);
            // The steady lamps burn red.
            var admin = Find("Natural Light beacon on Administration").GetComponent<MeshRenderer>();
            Assert.True(admin.enabled);
            Assert.EndsWith(", lit", World.Made().First(l => l.StartsWith("Natural Light beacon on Administration")));
            var block = new MaterialPropertyBlock();
            admin.GetPropertyBlock(block);
            var red = block.GetColor("_TintColor");
            Assert.True(red.r > 0.5f && red.g < 0.1f && red.b < 0.1f, "tint " + red);
        }

        [Theory]
        [InlineData("floods=true", true)]
        [InlineData("floods=false", false)]
        public void FloodlightMastsLightThePadsAtNightAndTheWindowsTheGround(string floods, bool lit)
        {
            Program.Run(new[] { "spacecentre", "deep=false", "sun=-20", "frames=160", floods }, out _, out _);

            Assert.Empty(Player.Errors);
            var rig = Find("Natural Light floodlights at LaunchPad");
            if (!lit)
            {
                // The windows light all the same.
                Assert.Equal("Windows lit in 3 buildings.", Floodlights.Report);
                Assert.Null(rig);
                return;
            }
            Assert.Equal("Floodlights on at 3 launch sites.  Windows lit in 3 buildings.", Floodlights.Report);
            Assert.DoesNotContain(Kit.Lines, l => l.Contains("could not be read"));
            // The masts: floodlight.mesh's stand and head in their paint, and each head's reflector,
            // bulb and glass, the bulb burning.
            var masts = rig.Find("searchlights").GetComponent<MeshRenderer>();
            Assert.Equal("KSP/Bumped Specular", masts.sharedMaterial.shader.name);
            // four stands (two boxes) and heads (a box open at the front), 34 painted triangles each
            Assert.Equal(4u * (24 + 10) * 3, masts.GetComponent<MeshFilter>().sharedMesh.GetIndexCount(0));
            var heads = rig.Find("searchlight lamp 0").GetComponent<MeshRenderer>();
            Assert.Equal(new[] { "KSP/Emissive/Specular", "KSP/Emissive/Specular", "KSP/Alpha/Translucent Specular" },
                heads.sharedMaterials.Select(m => m.shader.name));
            var shine = new MaterialPropertyBlock();
            heads.GetPropertyBlock(shine, 1);
            Assert.True(shine.GetColor("_EmissiveColor").r > 1f);
            // Four spot lights on the pad, and a beam from each in the air.
            var pad = Find("pad_spawn").position;
            var spots = rig.GetComponentsInChildren<Light>(true).Where(l => l.type == LightType.Spot).ToList();
            Assert.Equal(4, spots.Count);
            foreach (var l in spots)
            {
                Assert.True(l.enabled && l.intensity > 0f);
                var across = Vector3.ProjectOnPlane(pad - l.transform.position, Vector3.up).normalized;
                Assert.True(Vector3.Dot(Vector3.ProjectOnPlane(l.transform.forward, Vector3.up).normalized, across) > 0.99f, "a lamp looks away from the pad");
            }
            foreach (var beam in rig.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "beam"))
            {
                Assert.True(beam.enabled);
                Assert.True(beam.GetComponent<MeshFilter>().sharedMesh.bounds.size.magnitude > 100f);
            }
            // The windows' light on the ground before them.
            var windows = Find("Natural Light window light at VehicleAssemblyBuilding");
            Assert.True(windows.Find("Natural Light window light").GetComponent<MeshRenderer>().enabled);
            Assert.True(windows.Find("window light 0").GetComponent<Light>().enabled);
        }

        [Fact]
        public void ByDayTheCentresLampsAreDark()
        {
            Program.Run(new[] { "spacecentre", "deep=false", "sun=30", "frames=160" }, out _, out _);

            Assert.Empty(Player.Errors);
            Assert.Equal("", RunwayLamps.Report);
            Assert.Equal("", Floodlights.Report);
            Assert.StartsWith("Buildings: VehicleAssemblyBuilding 80 m: 4 flashing;", Beacons.Report);
            var ours = UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.name.StartsWith("Natural Light beacon")
                || r.name == "lamp" || r.name == "beam" || r.name.StartsWith("Natural Light runway lamps")).ToList();
            Assert.NotEmpty(ours);
            Assert.DoesNotContain(ours, r => r.enabled);
            Assert.EndsWith(", dark", World.Made().First(l => l.StartsWith("Natural Light beacon on Administration")));
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Light>(), l => l.enabled && l.name == "light");
        }

        // --- The rules ------------------------------------------------------------------------

        [Fact]
        public void GlowMapFindsABrightSquareAsOneSpotAndLeavesDimOnesOut()
        {
            Player.Reset();
            // A 32 x 32 picture, one pixel a metre on a 32 m square of ground at (100, 5, 0):
            // a bright square at pixels 2..5 (straddling a cell's diagonal, so found as two
            // triangles' bits), another at 17..20 x 25..28, and a dim one (under the 110 wanted).
            var picture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    px[x + y * 32] = x >= 2 && x < 6 && y >= 2 && y < 6 ? new Color32(255, 240, 200, 255)
                        : x >= 17 && x < 21 && y >= 25 && y < 29 ? new Color32(40, 120, 40, 255)
                        : x >= 10 && x < 14 && y >= 10 && y < 14 ? new Color32(109, 100, 100, 255)
                        : new Color32(10, 10, 10, 255);
            picture.SetPixels32(px);
            picture.Apply(false, true);   // not readable: only the blit and read-back see it

            // A 4 x 4 grid of 8 m cells, facing up.
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int j = 0; j <= 4; j++)
                for (int i = 0; i <= 4; i++) { v.Add(new Vector3(8 * i, 0, 8 * j)); uv.Add(new Vector2(i / 4f, j / 4f)); }
            for (int j = 0; j < 4; j++)
                for (int i = 0; i < 4; i++)
                {
                    int a = i + j * 5;
                    t.AddRange(new[] { a, a + 6, a + 1, a, a + 5, a + 6 });
                }
            var mesh = new Mesh { vertices = v.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
            var go = new GameObject("lamps");
            go.transform.position = new Vector3(100, 5, 0);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var glow = new Material(Shader.Find("KSP/Emissive/Specular"));
            glow.SetTexture("_Emissive", picture);
            var shown = go.AddComponent<MeshRenderer>();
            shown.sharedMaterial = glow;

            var bits = new List<GlowMap.Bit>();
            Assert.True(GlowMap.Find(shown, 0, 4000, bits));
            var spots = GlowMap.Spots(bits, 2.5f).OrderBy(s => s.At.z).ToList();

            Assert.Equal(2, spots.Count);
            Near(new Vector3(104, 5, 4), spots[0].At, 0.4f);
            Near(new Vector3(119, 5, 27), spots[1].At, 0.4f);
            foreach (var s in spots)
            {
                Assert.InRange(s.Area, 12f, 21f);   // 16 m², as well as a 0.6-pixel grid of samples tells
                Near(Vector3.up, s.Facing, 0.01f);
            }
        }

        [Theory]
        [InlineData(20f, 50f, "Hangar 50 m: 4 steady")]
        [InlineData(10f, 80f, "Hangar 80 m: 1 flashing")]
        public void BeaconsStandOnTheCornersOfAWideRoofAndTheMiddleOfANarrowOne(float depth, float tall, string said)
        {
            Player.Reset();
            // A low wide hall, a tower of 30 x depth rising from it, and a taller mast whose
            // renderer is off (not part of the building as shown).
            var hangar = new GameObject("Hangar").transform;
            hangar.position = new Vector3(10, 0, 10);
            Block(hangar, "hall", new Vector3(0, 5, 0), new Vector3(60, 10, 50), true);
            Block(hangar, "tower", new Vector3(5, tall / 2, -3), new Vector3(30, tall, depth), true);
            Block(hangar, "mast", new Vector3(-20, 60, 0), new Vector3(2, 120, 2), false);
            var setup = new GameObject("PSystemSetup").AddComponent<PSystemSetup>();
            PSystemSetup.Instance = setup;
            setup.SpaceCenterFacilities = new[] { new PSystemSetup.SpaceCenterFacility { name = "Hangar", facilityTransform = hangar } };

            var beacons = new GameObject("beacons").AddComponent<Beacons>();
            typeof(Beacons).GetMethod("Look", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(beacons, null);

            var lamps = Enumerable.Range(0, hangar.childCount).Select(i => hangar.GetChild(i))
                .Where(c => c.name == "Natural Light beacon on Hangar").Select(c => c.localPosition).ToList();
            var wanted = depth > 18
                ? new[] { new Vector3(-10, tall, -3 - depth / 2), new Vector3(20, tall, -3 - depth / 2), new Vector3(-10, tall, -3 + depth / 2), new Vector3(20, tall, -3 + depth / 2) }
                : new[] { new Vector3(5, tall, -3) };
            Assert.Equal(wanted.Length, lamps.Count);
            foreach (var w in wanted) Assert.Contains(lamps, l => (l - (w + Vector3.up * 0.4f)).magnitude < 0.01f);
            Assert.Equal("Buildings: " + said, Beacons.Report);
            PSystemSetup.Instance = null;
            Player.Reset();
        }

        [Theory]
        [InlineData("magic", "floodlight.mesh is not a mesh file of this Natural Light's")]
        [InlineData("index", "floodlight.mesh: an index past the end in head")]
        public void ABrokenFloodlightMeshIsToldOnceAndNotReadAgain(string broken, string told)
        {
            Player.Reset();
            Kit.Reset();
            string root = Path.Combine(Path.GetTempPath(), "nl-mesh-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(root, "GameData", "NaturalLight", "PluginData");
            Directory.CreateDirectory(data);
            string ours = Path.Combine(Root(), "GameData", "NaturalLight", "PluginData");
            foreach (string png in new[] { "floodlight_colour.png", "floodlight_normal.png" })
                File.Copy(Path.Combine(ours, png), Path.Combine(data, png));
            File.WriteAllBytes(Path.Combine(data, "floodlight.mesh"), broken == "magic"
                ? Encoding.ASCII.GetBytes("NLMESH00").Concat(File.ReadAllBytes(Path.Combine(ours, "floodlight.mesh")).Skip(8)).ToArray()
                : OneTriangle(new uint[] { 0, 1, 3 }));
            string was = KSPUtil.ApplicationRootPath;
            KSPUtil.ApplicationRootPath = root;
            Forget();
            try
            {
                Assert.False(FloodlightModel.Ready(out string why));
                Assert.StartsWith("the floodlights' fixtures could not be read: " + told, why);
                Assert.False(FloodlightModel.Ready(out string again));
                Assert.Equal(why, again);
                Assert.Single(Kit.Lines, l => l.Contains("could not be read"));
            }
            finally
            {
                KSPUtil.ApplicationRootPath = was;
                Forget();
                try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // --- Helpers --------------------------------------------------------------------------

        static Transform Find(string name)
        {
            return UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
        }

        static void Near(Vector3 wanted, Vector3 got, float within)
        {
            Assert.True((wanted - got).magnitude < within, "wanted " + wanted + ", got " + got);
        }

        /// <summary>A box (centre and size in its parent's space) with a readable mesh and a renderer, on or off.</summary>
        static void Block(Transform under, string name, Vector3 centre, Vector3 size, bool shown)
        {
            var go = new GameObject(name);
            go.transform.SetParent(under, false);
            go.transform.localPosition = centre;
            var h = size * 0.5f;
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var mesh = new Mesh { vertices = v, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().enabled = shown;
        }

        /// <summary>A floodlight.mesh of one piece, "head": three vertices and one "bulb" triangle of the given indices.</summary>
        static byte[] OneTriangle(uint[] index)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            void Text(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
            w.Write(Encoding.ASCII.GetBytes("NLMESH01"));
            w.Write(1u);
            Text("head");
            for (int i = 0; i < 3; i++) w.Write(0f);
            w.Write(new byte[16]);
            w.Write(3u);
            for (int i = 0; i < 3 * 12; i++) w.Write(0f);
            w.Write(1u);
            Text("bulb");
            w.Write((uint)index.Length);
            foreach (uint i in index) w.Write(i);
            w.Flush();
            return m.ToArray();
        }

        /// <summary>The fixture forgotten, with its failure, so the next Ready reads the files afresh.</summary>
        static void Forget()
        {
            foreach (string field in new[] { "failed", "stand", "head" })
                typeof(FloodlightModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>The repository: the folder above this file's.</summary>
        static string Root([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(here));
        }
    }
}
