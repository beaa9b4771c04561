/*
 * Lights up the launch sites and space-centre buildings at dusk: floodlight rigs stand round each
 * launch spawn point, and warm light spills from the windows of buildings whose materials glow.
 * LateUpdate drives it all. A few times after the scene loads it calls Look to gather sites and
 * buildings; it builds a site's rig with Build, placed through Spots and its helpers, once the
 * site is within 3500 m of the camera, frees it with Unbuild when it leaves, and fades lamps and
 * windows toward targets taken from the sun's height. Buildings get their pools and lights from
 * Spill, which reads stretches of wall through Facades and Stretch, or through Guess when nothing
 * glows to read. Face is hooked to every camera's pre-cull in Awake; it turns the glow cards and
 * rebuilds the beam ribbons for the camera about to draw. The public static Lit list and Report
 * string are rewritten every frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NaturalLight
{
    /// <summary>
    /// The attribute's second argument is false, so a fresh component is made on entering each
    /// scene, and sites and buildings are found again for every scene.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class Floodlights : MonoBehaviour
    {
        // a mast tower has one head on every side
        const int Each = 4;

        // how far out from the centre the lamps stand at first
        const float Off = 20;

        // sites further than this from the camera are taken down
        const float Near = 3500;

        // the glow card drawn over each lamp's glass
        static Material glow;
        // the beam's own texture and surface
        static Material shaft;

        // what the curve below spreads across the beam
        const float BeamLong = 150;
        /// <summary>
        /// The ribbon is 0.85 m wide at the glass and widens to 30 m at its far end, 150 m out;
        /// Face lerps between the two by each cut's fraction.
        /// </summary>
        const float BeamNarrow = 0.85f;
        const float BeamWide = 30;
        /// <summary>
        /// There are 14 segments, so 15 cuts of three vertices each, 45 vertices in all.
        /// </summary>
        const int BeamCuts = 14;
        /// <summary>
        /// The fraction of the beam's length at cut i, squared so the cuts crowd near the glass
        /// where the texture changes fastest: cut 7 sits a quarter of the way out, cut 14 at the
        /// end. The same value is both the v coordinate and the vertex's place along the beam, so
        /// the texture runs evenly along the length.
        /// </summary>
        static float Cut(int i) { var a = i / (float)BeamCuts; return a * a; }

        // a fixture's scale, and the spacing kept round a pad
        const float Size = 1.25f;
        const float Clear = 4f;
        /// <summary>
        /// Both the nearest a square of lamps may come to a pad (Square tries reaches from 20 down
        /// to 12) and the most extra distance Beside pushes runway lamps out (0 to 12 in steps of
        /// 2).
        /// </summary>
        const float Least = 12f;
        /// <summary>
        /// Scales the window pools' tint, together with the window-light setting and each
        /// building's fade.
        /// </summary>
        const float WindowPool = 0.34f;

        // the layer the ground and the buildings stand on
        const int Scenery = 1 << 15;

        // the floodlights' colour, for others to match
        public static Color LampColour { get { return Lamplight; } }

        /// <summary>
        /// One 1 × 1 quad shared by every glow card, built once by Card.
        /// </summary>
        static Mesh card;

        /// <summary>
        /// How many times Look has run in this scene; LateUpdate stops looking after six.
        /// </summary>
        int looks;

        /// <summary>
        /// Face is added to Camera.onPreCull, a static event, so it runs before every camera
        /// renders; OnDestroy must take it off again or the event keeps calling into this destroyed
        /// component.
        /// </summary>
        void Awake()
        {
            Daylight.Setup();
            Camera.onPreCull += Face;
        }

        /// <summary>
        /// Tears down everything built here. Lit and Report are static and outlive this component,
        /// so they are emptied too, or the next scene would start from this one's last frame.
        /// </summary>
        void OnDestroy()
        {
            Camera.onPreCull -= Face;
            // Unbuild also destroys the meshes made for each site, which destroying their game
            // objects would leave behind.
            foreach (var s in sites) Unbuild(s);
            sites.Clear();
            foreach (var b in buildings)
                if (b.Rig != null) Destroy(b.Rig);
            buildings.Clear();
            Lit.Clear();
            Report = "";
        }

        /// <summary>
        /// One floodlight rig round a launch spawn point. Every array holds one entry per lamp and
        /// is filled by Build. Rig being null is what tells LateUpdate to build again.
        /// </summary>
        class Site
        {
            public string Name;
            /// <summary>
            /// The spawn point's transform; the rig is parented to it, and a null here means the
            /// point is gone.
            /// </summary>
            public Transform At;
            /// <summary>
            /// The facility's root: Strip and WhyNot count colliders under it as the site's own
            /// surface.
            /// </summary>
            public Transform Facility;
            public GameObject Rig;
            public Light[] Lamps;
            public Light Haze;
            /// <summary>
            /// The glow cards' transforms, turned and sized in Face; the entries stay null when no
            /// additive shader was found.
            /// </summary>
            public Transform[] Heads;
            public Renderer[] Glows;
            /// <summary>
            /// The ribbon meshes, rewritten in Face before each camera draws.
            /// </summary>
            public Mesh[] Beams;
            public Renderer[] BeamShows;
            /// <summary>
            /// Each beam's far end, 150 m along its aim, in the beam object's own local space.
            /// </summary>
            public Vector3[] BeamEnds;
            /// <summary>
            /// Each lamp's aim in the rig's local space, so that it turns with the rig.
            /// </summary>
            public Vector3[] Aims;
            public Renderer[] Fixtures;
            public Mesh[] LampMeshes;
            public Transform[] Frames;
            public Renderer Bodies;
            public Mesh Joined;
            /// <summary>
            /// The last value Shine wrote for each fixture; starts at -1 so the first call always
            /// writes.
            /// </summary>
            public float[] Shone;
            /// <summary>
            /// Set by Strip; Spots then places the lamps beside the strip, and WhyNot keeps them
            /// off its surface.
            /// </summary>
            public bool Runway;
            /// <summary>
            /// The site's fade, 0 to 1, eased toward the dusk target each frame; at 0 everything is
            /// off and Face skips the site.
            /// </summary>
            public float On;
            /// <summary>
            /// A readable note of how the lamps were placed. Spots replaces it, and Build then
            /// appends any note about missing fixtures.
            /// </summary>
            public string Placed = "";
        }

        /// <summary>
        /// Sites are only ever added; a site whose spawn point is gone is unbuilt every frame
        /// instead of being removed.
        /// </summary>
        readonly List<Site> sites = new List<Site>();

        /// <summary>
        /// A one-line status of how many sites and buildings are lit, rebuilt at the end of every
        /// LateUpdate.
        /// </summary>
        public static string Report = "";

        static readonly Color Lamplight = new Color(0.86f, 0.93f, 1f);

        // the first look at the scene, two seconds in
        float nextLook = 2;

        // and like a launch site this one's lamps are stood only once the sky drops
        class Building
        {
            public string Name;
            public Transform At;
            /// <summary>
            /// The combined world bounds of every glowing renderer kept; Spill takes the building's
            /// up and compass at its centre, and Guess sizes its ring of rays from it.
            /// </summary>
            public Bounds Glowing;
            public GameObject Rig;
            /// <summary>
            /// The ground-pool renderer made by Spill, or null when no pools were laid.
            /// </summary>
            public MeshRenderer Pools;
            /// <summary>
            /// The first TimeOfDayAnimation on the facility or its parents; its emissive alpha sets
            /// how lit the windows are.
            /// </summary>
            public TimeOfDayAnimation Clock;
            /// <summary>
            /// How many wall stretches Spill made, and whether they were read from glow maps
            /// (Found) or made by Guess.
            /// </summary>
            public int Patches;
            public bool Found;
            /// <summary>
            /// The windows' fade, 0 to 1, eased at 0.6 per second.
            /// </summary>
            public float On;
            // the glowing materials, each glowing slot by its renderer,
            // and the lamps stood before the windows
            public readonly List<Material> Lit = new List<Material>();
            /// <summary>
            /// One entry per renderer and material slot that glows, so a renderer with two glowing
            /// slots appears twice.
            /// </summary>
            public readonly List<KeyValuePair<Renderer, int>> Glass = new List<KeyValuePair<Renderer, int>>();
            /// <summary>
            /// At most four point lights, given to the stretches with the most glass.
            /// </summary>
            public readonly List<Light> Lamps = new List<Light>();
        }

        // what a lit stretch of wall stands as, and what it faces
        struct Patch
        {
            /// <summary>
            /// Foot is a ground point just in front of the wall; Facing points out of the wall and
            /// Along runs along it, both horizontal.
            /// </summary>
            public Vector3 Foot, Facing, Along;
            /// <summary>
            /// Half is half the stretch's length, Height how far its glow's centre stands above
            /// Foot, and Glass the summed area of its glowing bits.
            /// </summary>
            public float Half, Height, Glass;
        }

        /// <summary>
        /// Look matches buildings by their facility transform, so each is added only once.
        /// </summary>
        readonly List<Building> buildings = new List<Building>();

        // the turns of the square tried round a pad
        static readonly float[] Turns = { 0, 15, -15, 30, -30, 45 };

        // the painted lamps' own emission
        static readonly MaterialPropertyBlock shine = new MaterialPropertyBlock();

        // and the glow behind a lamp, and the beam off it
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        // those we see right now, and how hard each burns
        public struct Shining { public Vector3 At; public float On; }
        /// <summary>
        /// Rebuilt every frame by LateUpdate: one entry per site whose lamps burn, at its spawn
        /// point, with its average lamp strength times the flood-light setting.
        /// </summary>
        public static readonly List<Shining> Lit = new List<Shining>();

        // the launch sites and the glowing buildings of the scene, gathered again a few times as it loads
        void Look()
        {
            // Sites found in this pass; further down they join sites only if no known site is
            // already there.
            var found = new List<Site>();
            var system = PSystemSetup.Instance;
            // Nothing can be found before the system setup exists; LateUpdate calls this again
            // later.
            if (system == null) return;
            // Each of the three gathers has its own try, so a failure in one list does not stop
            // the others, and whatever was found before the failure is kept.
            try
            {
                foreach (var facility in system.SpaceCenterFacilityLaunchSites)
                {
                    if (facility == null || facility.spawnPoints == null || facility.facilityTransform == null) continue;
                    foreach (var point in facility.spawnPoints)
                    {
                        // A spawn point names a child transform by path under the facility; one
                        // that is not found or not active is skipped.
                        var at = point != null && !string.IsNullOrEmpty(point.spawnTransformURL)
                            ? facility.facilityTransform.Find(point.spawnTransformURL) : null;
                        if (at != null && at.gameObject.activeInHierarchy)
                            found.Add(new Site { At = at, Name = facility.name, Facility = facility.facilityTransform });
                    }
                }
            }
            catch (Exception) { }
            // The same again for the system's other launch sites, which carry their own transform.
            try
            {
                foreach (var launch in system.LaunchSites)
                {
                    if (launch == null || launch.spawnPoints == null || launch.launchSiteTransform == null) continue;
                    foreach (var point in launch.spawnPoints)
                    {
                        var at = point != null && !string.IsNullOrEmpty(point.spawnTransformURL)
                            ? launch.launchSiteTransform.Find(point.spawnTransformURL) : null;
                        if (at != null && at.gameObject.activeInHierarchy)
                            found.Add(new Site { At = at, Name = launch.name, Facility = launch.launchSiteTransform });
                    }
                }
            }
            catch (Exception) { }
            try
            {
                if (system.SpaceCenterFacilities != null)
                    foreach (var f in system.SpaceCenterFacilities)
                    {
                        // A facility already in buildings is not gathered again, so repeated looks
                        // do not duplicate it.
                        if (f == null || f.facilityTransform == null
                            || buildings.Exists(b => b.At == f.facilityTransform)) continue;
                        var building = new Building { Name = f.name, At = f.facilityTransform };
                        bool any = false;
                        // Passing false returns only active renderers; disabled ones and particle
                        // renderers are left out below.
                        foreach (var r in f.facilityTransform.GetComponentsInChildren<Renderer>(false))
                        {
                            if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                            var mats = r.sharedMaterials;
                            for (int m = 0; m < mats.Length; m++)
                            {
                                var mat = mats[m];
                                // Only materials whose shader name contains Emissive and which
                                // have _EmissiveColor count as glass.
                                if (mat == null || mat.shader == null || !mat.shader.name.Contains("Emissive")
                                    || !mat.HasProperty("_EmissiveColor")) continue;
                                var tex = mat.HasProperty("_Emissive") ? mat.GetTexture("_Emissive") : null;
                                // the runway's own lights are not windows
                                if (tex != null && tex.name.Contains("runway")) continue;
                                // A material is listed once, but every slot using it is kept in
                                // Glass, and the glowing bounds grow to hold each such renderer.
                                if (!building.Lit.Contains(mat)) building.Lit.Add(mat);
                                building.Glass.Add(new KeyValuePair<Renderer, int>(r, m));
                                if (!any) { building.Glowing = r.bounds; any = true; }
                                else building.Glowing.Encapsulate(r.bounds);
                            }
                        }
                        building.Clock = ClockOf(f.facilityTransform);
                        // Kept only with at least one glowing slot; facilities named Runway or
                        // LaunchPad are never treated as buildings.
                        if (any && f.name != "Runway" && f.name != "LaunchPad") buildings.Add(building);
                    }
            }
            catch (Exception) { }
            // a spawn point already known, or within 120 m of one, is the same site
            foreach (var s in found)
            {
                bool known = false;
                foreach (var have in sites)
                    if (have.At == s.At
                        || (have.At != null && (have.At.position - s.At.position).sqrMagnitude < 120f * 120f))
                    { known = true; break; }
                // sites grows inside this loop, so two spawn points of one pass that lie within
                // 120 m of each other also collapse into the first.
                if (!known) sites.Add(s);
            }
        }

        /// <summary>
        /// Builds the glow-card material once and caches it. It returns null when none of the three
        /// additive shaders is found, and Build then makes no glow cards.
        /// </summary>
        internal static Material Glow()
        {
            if (glow != null) return glow;
            var s = Shader.Find("KSP/Particles/Additive")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Additive");
            if (s == null) return null;
            // Clamped so the edge does not wrap round, and made with mipmaps.
            var t = new Texture2D(64, 64, TextureFormat.ARGB32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // u and v run from -1 to 1 across the texture at pixel centres, and r is the
                    // distance from the middle; beyond r = 1 every term is zero.
                    float u = (x + 0.5f) / 64 * 2 - 1, v = (y + 0.5f) / 64 * 2 - 1;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // a tight core, a soft bloom and a cross of streaks
                    float core = Mathf.Clamp01(1 - r / 0.16f);
                    float bloom = Mathf.Pow(Mathf.Clamp01(1 - r), 3) * 0.4f;
                    // The streak term is strongest along the row where v is near zero, a
                    // horizontal streak, and half as strong along the column where u is near zero.
                    float streak = Mathf.Clamp01(1 - r) * 0.35f
                        * (Mathf.Exp(-v * v * 900) + 0.5f * Mathf.Exp(-u * u * 900));
                    // At the centre r is about 0.02 and core about 0.89, so 1.5 × core² is above 1
                    // and alpha clamps to 255; at r = 0.5 on the horizontal streak, core is 0,
                    // bloom 0.05 and streak about 0.175, giving about 57.
                    byte a = (byte)Mathf.RoundToInt(255 * Mathf.Clamp01(core * core * 1.5f + bloom + streak));
                    px[x + y * 64] = new Color32(a, a, a, a);
                }
            t.SetPixels32(px);
            // Apply(true, true) builds the mipmaps and then drops the CPU copy, so the texture is
            // no longer readable.
            t.Apply(true, true);
            glow = new Material(s) { mainTexture = t };
            return glow;
        }

        // the beam's texture: bright at the fixture end, fading along its length
        internal static Material Shaft()
        {
            // Cached like Glow, and null without an additive shader, in which case Build makes no
            // beams.
            if (shaft != null) return shaft;
            var s = Shader.Find("KSP/Particles/Additive")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Additive");
            if (s == null) return null;
            // 32 texels across the beam and 128 along it, matching Build's UVs, where v runs along
            // the ribbon.
            var t = new Texture2D(32, 128, TextureFormat.ARGB32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[32 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 32; x++)
                {
                    // across the strip, then along it
                    float across = ((x + 0.5f) / 32f - 0.5f) / 0.2f;
                    float along = (y + 0.5f) / 128f;
                    // across is scaled so the strip's edges sit 2.5 from its middle, where the
                    // Gaussian is about 0.002. Along the strip a slow falloff is mixed with a
                    // quick one near the glass: at along = 0.5 it is 0.354 × (0.22 + 0.78 × 0.082)
                    // ≈ 0.10.
                    float a = Mathf.Exp(-across * across) * Mathf.Pow(1 - along, 1.5f) * (0.22f + 0.78f * Mathf.Exp(-5 * along));
                    a *= Mathf.Clamp01(along / 0.02f);   // and clear at the fixture's own glass
                    byte c = (byte)Mathf.RoundToInt(255 * Mathf.Clamp01(a));
                    px[x + y * 32] = new Color32(c, c, c, c);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            shaft = new Material(s) { mainTexture = t };
            return shaft;
        }

        /// <summary>
        /// A unit quad centred on its origin in the XY plane, cached. Its triangles list each half
        /// twice with opposite windings, so it shows from both sides.
        /// </summary>
        internal static Mesh Card()
        {
            if (card != null) return card;
            card = new Mesh();
            card.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
            };
            card.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            card.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            card.RecalculateBounds();
            return card;
        }

        /// <summary>
        /// Builds one site's rig under its spawn point. Spots places four lamps; real fixture
        /// models are added when FloodlightModel reports them ready; and each lamp gets a spot
        /// light, a glow card and a beam ribbon, all left off for LateUpdate to turn on. Without
        /// the models the lamps are bare lights 0.9 m above their feet.
        /// </summary>
        void Build(Site site, CelestialBody body)
        {
            var at = site.At.position;
            // Local up points away from the body's centre; north is the body's axis flattened onto
            // the ground plane, and east is up × north.
            var up = (at - (Vector3)body.position).normalized;
            var lat = Vector3.ProjectOnPlane(body.transform.up, up).normalized;
            var lon = Vector3.Cross(up, lat);
            site.Rig = new GameObject("Natural Light floodlights at " + site.Name);
            // Parented to the spawn point with its local pose kept, so the rig starts at the spawn
            // point and follows it.
            site.Rig.transform.SetParent(site.At, false);
            site.Lamps = new Light[Each];
            site.Heads = new Transform[Each];
            site.Glows = new Renderer[Each];
            site.Beams = new Mesh[Each];
            site.BeamShows = new Renderer[Each];
            site.BeamEnds = new Vector3[Each];
            site.Aims = new Vector3[Each];
            site.Fixtures = new Renderer[Each];
            site.Shone = new float[Each];
            site.Frames = new Transform[Each];
            site.LampMeshes = new Mesh[Each];
            // -1 is no real brightness, so the first Shine for each lamp always writes.
            for (int k = 0; k < Each; k++) site.Shone[k] = -1;
            var glowMat = Glow();
            var beamMat = Shaft();
            string missing;
            bool ready = FloodlightModel.Ready(out missing);
            // Spots also sets site.Runway and replaces site.Placed, so it must run before the
            // missing-fixture note is appended.
            var places = Spots(site, at, up, lat, lon, out Vector3[] levelled);
            if (!ready) site.Placed += "; no fixtures: " + missing;

            // the stands and heads of all four fixtures become one model drawn in one call
            var parts = new List<CombineInstance>();
            for (int k = 0; k < Each; k++)
            {
                var target = levelled[k];
                // Without a model the light sits 0.9 m above the foot; with one it starts at the
                // head's height, scaled like the model.
                var mast = places[k] + up * (ready ? FloodlightModel.Head.Position.y * Size : 0.9f);
                var aim = (target - mast).normalized;
                var beam = site.Rig.transform.InverseTransformPoint(mast);
                if (ready)
                {
                    // a real fixture: its stand and the painted lamp on top of it, oriented once here
                    var mount = new GameObject("floodlight " + k);
                    // The stand is placed in world space and turned about up to face its aim
                    // across the ground, then parented keeping that pose, so its local values
                    // become relative to the rig.
                    mount.transform.position = places[k];
                    mount.transform.localScale = Vector3.one * Size;
                    mount.transform.rotation = Quaternion.LookRotation(
                        Vector3.ProjectOnPlane(aim, up).normalized, up);
                    mount.transform.SetParent(site.Rig.transform, true);
                    var neck = new GameObject("head");
                    neck.transform.SetParent(mount.transform, false);
                    // The head's pitch is -asin(aim · up) about its X axis, which gives its
                    // forward the same rise as the aim: an aim rising 0.5 pitches by -30 degrees
                    // and forward becomes (0, 0.5, 0.87).
                    neck.transform.localPosition = FloodlightModel.Head.Position;
                    // tips the glass down toward its target
                    neck.transform.localRotation = Quaternion.Euler(
                        -Mathf.Asin(Mathf.Clamp(Vector3.Dot(aim, up), -1, 1)) * Mathf.Rad2Deg, 0, 0);
                    site.Frames[k] = neck.transform;

                    // onStand and headFit are the stand and the head in the rig's space; they
                    // place the parts joined below, which is why the joined model sits at the
                    // rig's origin.
                    var onStand = Matrix4x4.TRS(mount.transform.localPosition, mount.transform.localRotation, mount.transform.localScale);
                    var headFit = onStand * Matrix4x4.TRS(neck.transform.localPosition, neck.transform.localRotation, Vector3.one);
                    parts.Add(new CombineInstance { mesh = FloodlightModel.Stand.Body, transform = onStand });
                    parts.Add(new CombineInstance { mesh = FloodlightModel.Head.Body, transform = headFit });

                    // its own mesh the shader below may write to: a shared one is somebody else's too
                    var l = new GameObject("searchlight lamp " + k) { layer = 15 };
                    l.transform.SetParent(site.Rig.transform, false);
                    site.LampMeshes[k] = FloodlightModel.LampAt(headFit, "Natural Light searchlight lamp at " + site.Name);
                    l.AddComponent<MeshFilter>().sharedMesh = site.LampMeshes[k];
                    var show = l.AddComponent<MeshRenderer>();
                    show.sharedMaterials = FloodlightModel.Head.LampMaterials;
                    show.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    show.receiveShadows = true;
                    site.Fixtures[k] = show;
                    // The painted lamp is culled once it covers less than 0.35 % of the screen's
                    // height.
                    var lods = l.AddComponent<LODGroup>();
                    lods.SetLODs(new []{ new LOD(0.0035f, new Renderer[] { show }) });
                    lods.RecalculateBounds();
                    lods.size = 0.94f * mount.transform.localScale.x;

                    // the lamp burns from the painted glass: aim the beam and the glow behind it there
                    beam = headFit.MultiplyPoint3x4(FloodlightModel.Glass);
                    mast = site.Rig.transform.TransformPoint(beam);
                    // From here on the light, the glow and the beam follow the model's own glass
                    // and forward, not the line to the target worked out above.
                    aim = site.Rig.transform.TransformDirection(headFit.MultiplyVector(Vector3.forward)).normalized;
                }
                // Stored in the rig's space so Face can turn it back into world space wherever the
                // rig is.
                site.Aims[k] = site.Rig.transform.InverseTransformDirection(aim);

                var lamp = new GameObject("floodlight lamp " + k);
                lamp.transform.SetParent(site.Rig.transform, false);
                // The lamp object sits at the glass, in rig space; the glow card and the beam hang
                // from it at its origin.
                lamp.transform.localPosition = beam;

                var bulb = new GameObject("light");
                // Parented keeping its world pose, then moved 1.2 m ahead of the glass along the
                // aim when a model is there, or left at the glass without one.
                bulb.transform.SetParent(lamp.transform, true);
                bulb.transform.position = mast + aim * (ready ? 1.2f : 0);
                bulb.transform.rotation = Quaternion.LookRotation(aim, up);
                var o = bulb.AddComponent<Light>();
                // Lit per vertex, without shadows, only on the layers Daylight.Lit names; it
                // starts at intensity 0 and disabled until LateUpdate fades it in.
                o.type = LightType.Spot;
                o.shadows = LightShadows.None;
                o.renderMode = LightRenderMode.ForceVertex;
                o.cullingMask = Daylight.Lit;
                o.color = Lamplight;
                o.range = 120;
                o.intensity = 0;
                o.enabled = false;
                site.Lamps[k] = o;

                // Glow cards and beams are each skipped when their material could not be made,
                // leaving null entries that LateUpdate and Face check for.
                if (glowMat != null)
                {
                    var v = new GameObject("lamp");
                    v.layer = 15;
                    v.transform.SetParent(lamp.transform, false);
                    v.AddComponent<MeshFilter>().sharedMesh = Card();
                    var r = v.AddComponent<MeshRenderer>();
                    r.sharedMaterial = glowMat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    r.enabled = false;
                    site.Heads[k] = v.transform;
                    site.Glows[k] = r;
                }
                if (beamMat != null)
                {
                    var g = new GameObject("beam");
                    g.layer = 15;
                    g.transform.SetParent(lamp.transform, false);

                    var ribbon = new Mesh { name = "Natural Light floodlight beam" };
                    ribbon.MarkDynamic();
                    // u is 0, 0.5 and 1 across the three vertices of a cut; v is the cut's
                    // fraction along the beam.
                    var textures = new Vector2[(BeamCuts + 1) * 3];
                    // Each of the 14 segments has two quads, left and right of the middle line,
                    // each drawn as four triangles, two for each winding: 14 × 2 × 12 = 336
                    // indices.
                    var wound = new int[BeamCuts * 2 * 12];
                    for (int i = 0; i <= BeamCuts; i++)
                        for (int j = 0; j < 3; j++)
                            textures[i * 3 + j] = new Vector2(j * 0.5f, Cut(i));
                    // and the two quads a shared cut joins, each wound both ways round so it shows from either side
                    for (int i = 0, n = 0; i < BeamCuts; i++)
                        for (int j = 0; j < 2; j++)
                        {
                            // a is this quad's outer vertex on the current cut and a + 1 the next
                            // one across; a + 3 and a + 4 are the same two on the next cut.
                            int a = i * 3 + j;
                            wound[n++] = a; wound[n++] = a + 3; wound[n++] = a + 1;
                            wound[n++] = a + 1; wound[n++] = a + 3; wound[n++] = a + 4;
                            wound[n++] = a; wound[n++] = a + 1; wound[n++] = a + 3;
                            wound[n++] = a + 1; wound[n++] = a + 4; wound[n++] = a + 3;
                        }
                    // The vertices start all at zero; Face writes the real ones before the beam is
                    // drawn, which is what MarkDynamic above prepares the mesh for.
                    ribbon.vertices = new Vector3[(BeamCuts + 1) * 3];
                    ribbon.uv = textures;
                    ribbon.triangles = wound;
                    g.AddComponent<MeshFilter>().sharedMesh = ribbon;
                    var show = g.AddComponent<MeshRenderer>();
                    show.sharedMaterial = beamMat;
                    show.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    show.receiveShadows = false;
                    show.enabled = false;
                    site.Beams[k] = ribbon;
                    site.BeamShows[k] = show;
                    // The far end is kept in the beam object's local space, the space Face builds
                    // the ribbon in.
                    site.BeamEnds[k] = g.transform.InverseTransformPoint(mast + aim * BeamLong);
                }
            }

            // the stands and heads, joined into one mesh
            if (parts.Count > 0)
            {
                var joined = new Mesh { name = "Natural Light searchlights at " + site.Name };
                // 32-bit indices, so the combined stands and heads may go past the 65,535 vertices
                // a 16-bit index allows.
                joined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Merged into one submesh and placed by each part's matrix, so the one material,
                // Paint, draws all of it.
                joined.CombineMeshes(parts.ToArray(), true, true);
                joined.RecalculateBounds();
                // and freed of the copy made here, once this mesh has its own in GPU memory
                joined.UploadMeshData(true);
                site.Joined = joined;
                var models = new GameObject("searchlights") { layer = 15 };
                models.transform.SetParent(site.Rig.transform, false);
                models.AddComponent<MeshFilter>().sharedMesh = joined;
                var showing = models.AddComponent<MeshRenderer>();
                showing.sharedMaterial = FloodlightModel.Paint;
                showing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                showing.receiveShadows = true;
                site.Bodies = showing;
                var masts = models.AddComponent<LODGroup>();
                // The whole set of stands is culled once it covers less than 0.2 % of the screen's
                // height.
                masts.SetLODs(new []{ new LOD(0.002f, new Renderer[] { showing }) });
                masts.RecalculateBounds();
            }

            // a soft glow over the site itself while the lamps burn
            var haze = new GameObject("glow over the site");
            haze.transform.SetParent(site.Rig.transform, true);
            // The haze light hangs 34 m above the spawn point, reaches 260 m, and is coloured
            // halfway between the lamp colour and white.
            haze.transform.position = at + up * 34;
            site.Haze = haze.AddComponent<Light>();
            site.Haze.type = LightType.Point;
            site.Haze.shadows = LightShadows.None;
            site.Haze.renderMode = LightRenderMode.ForceVertex;
            site.Haze.cullingMask = Daylight.Lit;
            site.Haze.color = Color.Lerp(Lamplight, Color.white, 0.5f);
            site.Haze.range = 260;
            site.Haze.enabled = false;
        }

        /// <summary>
        /// Frees a site's rig and the meshes made for it, and nulls Rig so LateUpdate builds it
        /// again when it is next near; the site itself stays in the list.
        /// </summary>
        static void Unbuild(Site site)
        {
            if (site.Rig != null) Destroy(site.Rig);
            if (site.Joined != null) Destroy(site.Joined);
            if (site.LampMeshes != null)
                foreach (var m in site.LampMeshes)
                    if (m != null) Destroy(m);
            if (site.Beams != null)
                foreach (var m in site.Beams)
                    if (m != null) Destroy(m);
            site.Rig = null;
            site.Joined = null;
            site.Bodies = null;
            site.LampMeshes = null;
        }

        // four places around the pad, and the point above it each lamp aims its light at
        Vector3[] Spots(Site site, Vector3 centre, Vector3 up, Vector3 north, Vector3 east, out Vector3[] targets)
        {
            // at holds each lamp's foot and targets the point that lamp aims at, one of each per
            // lamp.
            var at = new Vector3[Each];
            targets = new Vector3[Each];
            // The pad's level is the height along up of the ground under the centre, or of the
            // centre itself when no ground is hit within 120 m from 40 m above.
            float level = Vector3.Dot(centre, up);
            if (Physics.Raycast(centre + up * 40, -up, out var found, 120, Scenery, QueryTriggerInteraction.Ignore))
                level = Vector3.Dot(found.point, up);
            var tried = new StringBuilder();

            site.Runway = Strip(site.Facility, centre, up, north, east, level, out Vector3 along,
                out float left, out float right, tried);
            // across is the horizontal direction square to the strip's length; Aside measures left
            // and right along it.
            var across = Vector3.Cross(up, along);

            // aimed at a point over the centre, lower over a runway
            for (int k = 0; k < Each; k++) targets[k] = centre + up * (site.Runway ? 10 : 24);

            // A runway tries lamps beside it, anything else a square round it; only when that
            // whole search fails is each lamp placed on its own.
            bool placed = site.Runway
                ? Beside(site, centre, up, level, along, across, left, right, at, tried)
                : Square(site, centre, up, north, east, level, at, tried);

            // Each lamp then starts from its first spot, the strip's edge plus 4 m or 20 m out on
            // an unturned diagonal, and Footing searches rings round it, facing the centre.
            for (int k = 0; k < Each && !placed; k++)
            {
                var mark = site.Runway
                    ? Aside(k, centre, along, across, left, right, 0)
                    : centre + Diagonal(k, 0, north, east) * Off;
                at[k] = Footing(site, mark, up, level,
                    Vector3.ProjectOnPlane(centre - mark, up).normalized, tried, k);
            }
            site.Placed = (site.Runway ? "beside a runway: " : "round a pad: ") + tried;
            return at;
        }

        // a compass bearing to the plane's east and north, however its own rosette is turned
        static Vector3 Diagonal(int k, float turn, Vector3 north, Vector3 east)
        {
            // k from 0 to 3 gives bearings of 45, 135, 225 and 315 degrees from north toward east;
            // a turn of 15 moves lamp 0 to 60 degrees.
            float a = (45 + turn + 90 * k) * Mathf.Deg2Rad;
            return north * Mathf.Cos(a) + east * Mathf.Sin(a);
        }

        // as far out as will serve, from 20 m in to 12, turning the square in steps of 15 degrees
        static bool Square(Site site, Vector3 centre, Vector3 up, Vector3 north, Vector3 east, float level,
            Vector3[] feet, StringBuilder said)
        {
            // Turns outside, reach inside: every reach from 20 m down to 12 is tried unturned
            // before the square turns, so a smaller unturned square wins over a turned one at full
            // reach. At most 6 × 9 = 54 tries.
            foreach (float turn in Turns)
            for (float reach = Off; reach >= Least; reach -= 1)
            {
                bool all = true;
                for (int k = 0; k < Each && all; k++)
                {
                    var dir = Diagonal(k, turn, north, east);
                    // Each lamp faces inward, along -dir. A failed lamp ends this try, and feet
                    // left from failed tries are overwritten by the next one.
                    all = Will(site, centre + dir * reach, up, level, -dir, out feet[k]);
                }
                if (all)
                {
                    said.Append("all four " + reach.ToString("F0") + " m out"
                        + (turn != 0 ? ", the square turned " + turn.ToString("F0") + " degrees" : "") + "; ");
                    return true;
                }
            }
            return false;
        }

        // alongside the strip, two to each side 14 m from the centre, 4 m beyond its edge and as much more as asked
        static Vector3 Aside(int k, Vector3 centre, Vector3 along, Vector3 across,
            float left, float right, float more)
        {
            // Bit 0 of k picks the side and bit 1 the end: lamp 0 left and back, 1 right and back,
            // 2 left and forward, 3 right and forward. With left 20 and right 25, lamp 1 stands 14
            // m back and 29 m to the right.
            float side = (k & 1) == 0 ? -1 : 1;
            float end = (k & 2) == 0 ? -1 : 1;
            return centre + along * (14 * end) + across * (side > 0 ? right + 4 + more : -(left + 4 + more));
        }

        static bool Beside(Site site, Vector3 centre, Vector3 up, float level, Vector3 along, Vector3 across,
            float left, float right, Vector3[] feet, StringBuilder said)
        {
            // more takes 0, 2, and so on up to 12: seven tries, each needing all four lamps, each
            // facing the centre across the ground.
            for (float more = 0; more <= Least; more += 2)
            {
                bool all = true;
                for (int k = 0; k < Each && all; k++)
                {
                    var mark = Aside(k, centre, along, across, left, right, more);
                    all = Will(site, mark, up, level, Vector3.ProjectOnPlane(centre - mark, up).normalized, out feet[k]);
                }
                if (all)
                {
                    if (more > 0) said.Append("all four " + more.ToString("F0") + " m further out; ");
                    return true;
                }
            }
            return false;
        }

        // the facility's own surface: the bearing it runs furthest along, and how wide it is across that
        static bool Strip(Transform facility, Vector3 centre, Vector3 up, Vector3 north, Vector3 east,
            float level, out Vector3 along, out float left, out float right, StringBuilder said)
        {
            // Starts at zero, so a facility with no surface gives a best run of 0 and is not a
            // runway.
            left = right = 0;
            float best = 0, heading = 0;
            // how far its surface runs both ways along a bearing
            Func<float, Vector3> way = deg => north * Mathf.Cos(deg * Mathf.Deg2Rad)
                + east * Mathf.Sin(deg * Mathf.Deg2Rad);
            Func<float, float> run = deg => Reach(facility, centre, way(deg), up, level, 320)
                + Reach(facility, centre, -way(deg), up, level, 320);
            // 36 bearings 5 degrees apart cover 0 to 175, and each run adds both directions, so
            // the whole circle is measured. On a tie the earlier bearing wins.
            for (int deg = 0; deg < 36; deg++)
            {
                float r = run(deg * 5);
                if (r > best) { best = r; heading = deg * 5; }
            }
            // and centred in the spread of bearings that run nearly as far
            if (best >= 200)
            {
                // Whole degrees within 4 m of the best, up to 30 either side, are counted, and the
                // heading is set at the middle of that spread: if 38 through 52 all run nearly as
                // far, the heading becomes 45.
                float lo = heading, hi = heading;
                while (hi - heading < 30 && run(hi + 1) >= best - 4) hi++;
                while (heading - lo < 30 && run(lo - 1) >= best - 4) lo--;
                heading = (lo + hi) / 2;
            }
            along = way(heading);
            var across = Vector3.Cross(up, along);
            // The width is measured square to the chosen heading, up to 160 m on each side.
            right = Reach(facility, centre, across, up, level, 160);
            left = Reach(facility, centre, -across, up, level, 160);
            // For the verdict below, a strip 600 m long and 20 + 20 m across is a runway (600 ≥
            // 200, 40 ≤ 120 and 600 ≥ 120), while a pad 60 m square runs well under 200 m and is
            // not.
            said.Append("its surface " + best.ToString("F0") + " m along (bearing " + heading.ToString("F0")
                + "), " + left.ToString("F0") + " + " + right.ToString("F0") + " m across; ");
            // long and narrow enough to be a runway
            return best >= 200 && left + right <= 120 && best >= 3 * (left + right);
        }

        // how far from the centre along one direction the facility's own surface holds, four metres apart
        static float Reach(Transform facility, Vector3 from, Vector3 way, Vector3 up, float level, float most)
        {
            // Steps outward 4 m at a time. The first step whose ray down misses, lands off the
            // facility's surface, or lands more than 4 m from the pad's level ends the walk; the
            // last good step is returned, or 0 if even 4 m fails.
            float far = 0;
            for (float x = 4; x <= most; x += 4)
            {
                if (!Physics.Raycast(from + way * x + up * 30, -up, out var hit, 80,
                        Scenery, QueryTriggerInteraction.Ignore)) break;
                if (!OwnSurface(hit, facility) || Mathf.Abs(Vector3.Dot(hit.point, up) - level) > 4) break;
                far = x;
            }
            return far;
        }

        // the facility's own colliders, or anything up to four levels up named as a runway or an airstrip
        static bool OwnSurface(RaycastHit hit, Transform facility)
        {
            if (hit.collider == null) return false;
            var leaf = hit.collider.transform;
            if (facility != null && leaf.IsChildOf(facility)) return true;
            // depth counts from the collider's own transform, so the name test covers it and its
            // three nearest ancestors.
            int depth = 0;
            for (var p = leaf; depth < 4 && p != null; depth++, p = p.parent)
            {
                if (p.name.IndexOf("runway", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.name.IndexOf("airstrip", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        // nearest good ground to a wanted spot, tried in rings two metres apart out to twelve
        static Vector3 Footing(Site site, Vector3 want, Vector3 up, float level, Vector3 facing, StringBuilder said, int k)
        {
            // Ring 0 is the wanted spot itself; rings 1 to 6 lie 2 to 12 m out, with eight spokes
            // 45 degrees apart starting toward facing. At most 49 spots are tried, nearest ring
            // first.
            var across = Vector3.Cross(up, facing);
            for (int angled = 0; angled <= 6; angled++)
            {
                int spokes = angled == 0 ? 1 : 8;
                for (int n = 0; n < spokes; n++)
                {
                    float a = n * Mathf.PI / 4;
                    var p = want + (facing * Mathf.Cos(a) + across * Mathf.Sin(a)) * (2 * angled);
                    if (Will(site, p, up, level, facing, out Vector3 foot))
                    {
                        if (angled > 0) said.Append("lamp " + k + " moved " + 2 * angled + " m; ");
                        return foot;
                    }
                }
            }
            said.Append("lamp " + k + " has no good place; ");
            // With no good spot the lamp still stands on whatever ground lies under the wanted
            // spot, or at the spot itself if there is none.
            return Physics.Raycast(want + up * 40, -up, out var any, 120, Scenery, QueryTriggerInteraction.Ignore)
                ? any.point : want;
        }

        // a base: level with the pad, flat, not on a runway's own surface, on even ground and in clear air
        static bool Will(Site site, Vector3 p, Vector3 up, float level, Vector3 facing, out Vector3 foot)
        {
            return WhyNot(site, p, up, level, facing, out foot) == 0;
        }

        // why not: 0 it will do, 1 no ground under it, 2 not level with the pad or sloped, 3 the runway's
        // own surface, 4 no even footing for the base, 5 something standing in the way
        static int WhyNot(Site site, Vector3 p, Vector3 up, float level, Vector3 facing, out Vector3 foot)
        {
            // foot starts at the tested point so callers always get a position, and becomes the
            // ground hit once there is one.
            foot = p;
            if (!Physics.Raycast(p + up * 40, -up, out var hit, 120, Scenery, QueryTriggerInteraction.Ignore)) return 1;
            foot = hit.point;
            if (Mathf.Abs(Vector3.Dot(hit.point, up) - level) > 6) return 2;
            // A normal whose dot with up is under 0.985 is tilted by more than about 10 degrees.
            if (Vector3.Dot(hit.normal, up) < 0.985f) return 2;
            // Only a runway site rules out its own surface; round a pad the lamps may stand on it.
            if (site.Runway && OwnSurface(hit, site.Facility)) return 3;
            // and even ground under the whole base
            var sideways = Vector3.Cross(up, facing);
            float under = Vector3.Dot(hit.point, up);
            // Eight rays 3.5 m out round the foot, cast from 3 m up and 6 m long, must each land
            // within 0.35 m of the foot's height.
            for (int pad = 0; pad < 8; pad++)
            {
                float a = pad * Mathf.PI / 4;
                var reach = facing * Mathf.Cos(a) + sideways * Mathf.Sin(a);
                if (!Physics.Raycast(hit.point + reach * 3.5f + up * 3, -up, out var sole, 6,
                        Scenery, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(Vector3.Dot(sole.point, up) - under) > 0.35f) return 4;
            }
            // At Size 1.25 the box is 1.75 m square and about 2.6 m tall, from 0.625 m to 3.25 m
            // above the ground, turned to the lamp's facing.
            if (Physics.CheckBox(hit.point + up * 1.55f * Size,
                new Vector3(0.7f, 1.05f, 0.7f) * Size,
                Quaternion.LookRotation(facing, up), Scenery, QueryTriggerInteraction.Ignore)) return 5;
            return 0;
        }

        // how bright one fixture's painted lamps are, with a little of the light around added
        // as a floor so the unlit glass never goes quite black
        static void Shine(Site site, int k, float amount)
        {
            // Does nothing for a site without fixture models, or when FloodlightModel has no head.
            var show = site.Fixtures != null ? site.Fixtures[k] : null;
            if (show == null || FloodlightModel.Head == null) return;
            var sun = Daylight.Around;
            // bright is the strongest channel of the light around; the floor is 80 % of it, but no
            // more than 0.45.
            float bright = Mathf.Max(sun.r, Mathf.Max(sun.g, sun.b));
            float floor = Mathf.Min(0.8f * bright, 0.45f);
            // remembered so an unchanged value is not set again
            float asked = 1000 * amount + floor;
            // amount is scaled by 1000 so it and the floor, at most 0.45, share one key: amount
            // 0.5 with a floor of 0.3 gives 500.3. A change of less than 0.005 is skipped.
            if (Mathf.Abs(site.Shone[k] - asked) < 0.005f) return;
            site.Shone[k] = asked;
            // The ambient colour scaled so its strongest channel equals the floor, keeping its
            // hue; black when there is no light at all.
            Color mirror = bright > 0.0001f ? sun * (floor / bright) : Color.black;
            // Each entry pairs a material slot of the lamp's renderer with a strength: the
            // emission is 2.2 × amount × strength in the lamp colour, and only slots of strength 1
            // or less also get the floor.
            foreach (var slot in FloodlightModel.Head.Lit)
            {
                shine.Clear();
                float power = 2.2f * amount * slot.Value;
                var emission = new Color(Lamplight.r * power, Lamplight.g * power, Lamplight.b * power, 1);
                if (slot.Value <= 1) emission += new Color(mirror.r, mirror.g, mirror.b, 0);
                shine.SetColor("_EmissiveColor", emission);
                show.SetPropertyBlock(shine, slot.Key);
            }
        }

        void LateUpdate()
        {
            // near needs Daylight to report a body close by, to be on, and to have floods set on;
            // an unset Floods counts as off.
            bool near = Daylight.Near && Daylight.Body != null && Daylight.On && Daylight.Floods != null && (bool)Daylight.Floods;
            // nothing burns in the map view
            bool lit = near && !MapView.MapIsEnabled;
            var camAt = (Vector3)Daylight.Here;
            // looks for the buildings' windows as well as the sites, so it runs with the floods off too
            if (Daylight.Near && Daylight.Body != null && looks < 6 && Time.timeSinceLevelLoad > nextLook)
            {
                // The looks come at 2, 7, 12, 17, 22 and 27 seconds after the scene loads, then
                // stop.
                nextLook = Time.timeSinceLevelLoad + 5;
                looks++;
                Look();
            }
            // Up a little before the sun is actually level, and down again a little after, so the light
            // is already on when the dusk begins.
            float want = lit ? Mathf.InverseLerp(0.05f, -0.035f, Daylight.SunUp) : 0;
            // The fade target above is 0 while SunUp is 0.05 or more, 1 at -0.035 or less, and 0.5
            // at 0.0075. An unset FloodLight counts as 1.
            float floodLight = Daylight.FloodLight != null ? (float)Daylight.FloodLight : 1;
            int shown = 0;
            // rebuilt every frame
            Lit.Clear();
            foreach (var site in sites)
            {
                // A site whose spawn point is gone is unbuilt but kept, with nothing to show.
                if (site.At == null) { Unbuild(site); continue; }
                // Out of range or not near, the rig is freed, so only sites within 3500 m of the
                // camera hold any objects.
                if (!near || (site.At.position - camAt).sqrMagnitude >= Near * Near)
                { Unbuild(site); site.On = 0; continue; }
                // Built on first need, and again each time the site comes back into range.
                if (site.Rig == null) Build(site, Daylight.Body);
                // the fixtures cast shadows only while the sun is up
                if (site.Bodies != null)
                {
                    var casting = Daylight.SunUp > -0.06f ? UnityEngine.Rendering.ShadowCastingMode.On
                        : UnityEngine.Rendering.ShadowCastingMode.Off;
                    if (site.Bodies.shadowCastingMode != casting) site.Bodies.shadowCastingMode = casting;
                }
                // Eased at 0.45 per second, with a frame counted as at most 0.1 s, so a full fade
                // takes at least about 2.2 s; when not lit, it drops to 0 at once.
                site.On = lit ? Mathf.MoveTowards(site.On, want, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 0.45f) : 0;
                if (site.On <= 0)
                {
                    // Everything off; Shine at 0 still leaves the painted glass at its ambient
                    // floor.
                    for (int k = 0; k < Each; k++)
                    {
                        site.Lamps[k].enabled = false;
                        if (site.Glows[k] != null) site.Glows[k].enabled = false;
                        if (site.BeamShows[k] != null) site.BeamShows[k].enabled = false;
                        Shine(site, k, 0);
                    }
                    site.Haze.enabled = false;
                    continue;
                }
                shown++;
                float strongest = 0;
                for (int k = 0; k < Each; k++)
                {
                    // switched on one after another as the sky darkens
                    float z = Mathf.Clamp01((site.On - 0.16f * k) / 0.45f);
                    // and flickering as it strikes
                    if (z > 0 && z < 0.5f)
                        z *= Mathf.PerlinNoise(Time.unscaledTime * 23, 4.1f * k) > 0.45f ? 1 : 0.15f;
                    // The stagger above: at On = 0.3 lamp 0 is at 0.67, lamp 1 at 0.31 and lamps 2
                    // and 3 still dark; lamp 3 is full only at On = 0.93. While z is between 0 and
                    // 0.5, the noise, sampled for each lamp, drops it to 15 % whenever it reads
                    // 0.45 or less.
                    var bulb = site.Lamps[k];
                    bulb.enabled = z > 0;
                    bulb.intensity = 1.1f * floodLight * z;
                    // strongest ends as the four lamps' average z, which drives the haze and the
                    // Lit entry.
                    strongest += z / Each;
                    // The painted glass follows the square root of the flood-light setting, the
                    // spot light the setting itself.
                    Shine(site, k, z * Mathf.Sqrt(floodLight));
                    var head = site.Glows[k];
                    if (head != null)
                    {
                        head.enabled = z > 0;
                        // Half the lamp colour at half alpha, times 0.4 + z × (0.7 + 0.5 ×
                        // setting), capped at 1.6, which is reached at z = 1 with a setting of 1.
                        // The factor scales alpha too.
                        block.SetColor("_TintColor", new Color(Lamplight.r * 0.5f, Lamplight.g * 0.5f, Lamplight.b * 0.5f, 0.5f)
                            * Mathf.Min(1.6f, 0.4f + z * (0.7f + 0.5f * floodLight)));
                        head.SetPropertyBlock(block);
                    }
                    var show = site.BeamShows[k];
                    if (show != null)
                    {
                        float beams = Daylight.Beams != null ? (float)Daylight.Beams : 1;
                        // Beams show only while the beam setting is above 0.01; an unset setting
                        // counts as 1.
                        show.enabled = z > 0 && beams > 0.01f;
                        // At full strength and settings of 1, the beam's tint is 0.085 of the lamp
                        // colour.
                        float amt = 0.085f * beams * z * Mathf.Sqrt(floodLight);
                        block.SetColor("_TintColor", new Color(Lamplight.r * amt, Lamplight.g * amt, Lamplight.b * amt, 0.5f));
                        show.SetPropertyBlock(block);
                    }
                }
                Lit.Add(new Shining { At = site.At.position, On = strongest * floodLight });
                site.Haze.enabled = strongest > 0;
                site.Haze.intensity = 0.45f * floodLight * strongest;
            }

            // The windows of the buildings about the pad.
            int litBuildings = 0;
            // Windows need Daylight near and on, the window setting switched on, and no map view;
            // they do not depend on the floods.
            bool windows = Daylight.Near && Daylight.Body != null && Daylight.On
                && Daylight.Windows != null && (bool)Daylight.Windows && !MapView.MapIsEnabled;
            float windowLight = Daylight.WindowLight != null ? (float)Daylight.WindowLight : 1;
            // The sky's own fallback: 0 at SunUp 0.03 or more, 1 at -0.02 or less.
            float cities = Mathf.InverseLerp(0.03f, -0.02f, Daylight.SunUp);
            foreach (var b in buildings)
            {
                if (b.At == null) { if (b.Rig != null) Destroy(b.Rig); b.Rig = null; continue; }
                // Within 6000 m of the camera.
                bool close = windows && (b.At.position - camAt).sqrMagnitude < 6000f * 6000f;
                // the building's own day-night clock where it has one, else the sky
                float on = close
                    ? (b.Clock != null ? Mathf.Clamp01(b.Clock.emissiveColor.a) : cities) : 0;
                // Eased at 0.6 per second with the same 0.1 s frame cap; when not close, it drops
                // to 0 at once.
                b.On = close ? Mathf.MoveTowards(b.On, on, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 0.6f) : 0;
                if (b.On <= 0.01f)
                {
                    // Dark and out of range, the rig is freed. Dark but close, the lights and
                    // pools are only switched off, so the rig need not be rebuilt at the next
                    // dusk.
                    if (b.Rig != null && !close) { Destroy(b.Rig); b.Rig = null; b.Lamps.Clear(); b.Pools = null; }
                    else { foreach (var l in b.Lamps) if (l != null) l.enabled = false;
                        if (b.Pools != null) b.Pools.enabled = false; }
                    continue;
                }
                // Spill runs the first time a building lights up, and again after its rig was
                // freed.
                if (b.Rig == null) Spill(b, Daylight.Body);
                litBuildings++;
                foreach (var l in b.Lamps) if (l != null)
                {
                    l.enabled = true;
                    l.color = WindowLamp;
                    l.intensity = 0.8f * windowLight * b.On;
                }
                // the pools, when there are pools to show
                if (b.Pools != null)
                {
                    b.Pools.enabled = true;
                    float amt = WindowPool * windowLight * b.On;
                    // block is shared with the floodlights, so it is cleared before the pools'
                    // tint is set.
                    block.Clear();
                    block.SetColor("_TintColor", new Color(WindowLamp.r * amt, WindowLamp.g * amt, WindowLamp.b * amt, 0.5f));
                    b.Pools.SetPropertyBlock(block);
                }
            }
            // Either half is left out when nothing of its kind is lit, and when both are there
            // they are joined by two spaces.
            Report = (shown > 0 ? "Floodlights on at " + shown + (shown == 1 ? " launch site." : " launch sites.") : "")
                + (litBuildings > 0 ? (shown > 0 ? "  " : "") + "Windows lit in " + litBuildings + (litBuildings == 1 ? " building." : " buildings.") : "");
        }

        // the facility's day-night animation, on it or above it
        static TimeOfDayAnimation ClockOf(Transform at)
        {
            // Starts at the facility itself and climbs through its parents, returning the first
            // animation found, or null.
            for (var p = at; p != null; p = p.parent)
            {
                var c = p.GetComponent<TimeOfDayAnimation>();
                if (c != null) return c;
            }
            return null;
        }

        // The lit windows of one building, and the shine beyond them.
        void Spill(Building b, CelestialBody body)
        {
            // Builds one building's window light. It reads where its glass glows, groups that into
            // stretches of wall, falls back to Guess when nothing is read, lays a ground pool in
            // front of each stretch and stands up to four point lights, left at 0 and disabled for
            // LateUpdate.
            b.Rig = new GameObject("Natural Light window light at " + b.Name);
            b.Rig.transform.SetParent(b.At, false);
            b.Lamps.Clear();

            Vector3 middle = b.Glowing.center;
            // Up, north and east are taken at the middle of the glowing bounds, the same way Build
            // takes them at a pad.
            Vector3 up = (middle - (Vector3)body.position).normalized;
            Vector3 north = Vector3.ProjectOnPlane(body.transform.up, up).normalized;
            Vector3 east = Vector3.Cross(up, north);

            // Real time at the start, for the timing written to the log at the end.
            float began = Time.realtimeSinceStartup;
            // the glowing bits of every window pane, read from its emission map
            var bits = new List<GlowMap.Bit>();
            // Every renderer and material slot in Glass is passed to GlowMap.Find with 64, and all
            // of them add to one list of bits.
            foreach (var pane in b.Glass)
                if (pane.Key != null) GlowMap.Find(pane.Key, pane.Value, 64, bits);
            var stretches = new List<Patch>();
            if (bits.Count > 0) Facades(bits, middle, up, north, east, stretches);
            b.Found = stretches.Count > 0;
            // Guess runs only when the glow maps gave no stretch at all.
            if (stretches.Count == 0) Guess(b, middle, up, north, east, stretches);
            b.Patches = stretches.Count;

            // The rig's world-to-local matrix, passed to Pools.Lay along with each quad's world
            // corners.
            var back = b.Rig.transform.worldToLocalMatrix;
            var verts = new List<Vector3>();
            var st = new List<Vector2>();
            var cols = new List<Color>();
            var tris = new List<int>();
            foreach (var s in stretches)
            {
                // Wider than it is read: the shine spills out to either side of the row itself.
                float depth = Mathf.Clamp(5f + 0.55f * s.Height, 6f, 24f);
                // A worked case: a stretch with Height 3 and Half 10 gets a depth of 6.65 m, 1.66
                // m beyond each end, a span of 23.3 m and 5 strips; with 12 m² of glass its
                // strength is 0.3 + 12 / 23.3 / 1.6 ≈ 0.62.
                float beyond = Mathf.Clamp(0.25f * depth, 1.5f, 4f);
                float span = 2 * (s.Half + beyond);
                // fainter from high windows: what reaches the ground from there has spread
                float falls = Mathf.Clamp(0.3f + s.Glass / span / 1.6f, 0.3f, 1.2f) / (1 + Mathf.Max(0, s.Height - 6) / 22f);
                // Above 6 m the strength is divided by 1 + (Height - 6) / 22, which halves it at
                // 28 m.
                var end = s.Along * (s.Half + beyond);
                var outward = s.Facing * depth;
                float level = Vector3.Dot(s.Foot, up);
                int strips = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(span, depth) / 5f), 2, 12);
                // The pool's quad runs along the foot line, widened past both ends, and out depth
                // metres from the wall; level is the foot's height along up.
                Pools.Lay(s.Foot - end, s.Foot + end, s.Foot + end + outward, s.Foot - end + outward,
                    up, strips, back, level, verts, st, cols, tris, falls);
            }
            // When Pools.Spill gives nothing, or no vertices were laid, b.Pools stays null and
            // only the lights are made.
            var drawn = Pools.Spill();
            if (drawn != null && verts.Count > 0)
                b.Pools = Pools.Show("Natural Light window light", b.Rig.transform,
                    Pools.Make("Natural Light window light", verts, st, cols, tris), drawn);

            // Largest glass first, so the four lights go to the stretches with the most glass.
            stretches.Sort((p, q) => q.Glass.CompareTo(p.Glass));
            for (int k = 0; k < stretches.Count && k < 4; k++)
            {
                var s = stretches[k];
                var l = new GameObject("window light " + k);
                l.transform.SetParent(b.Rig.transform, true);
                // Each light stands 3 m up and 3 to 8 m out from the wall, further for higher
                // glass: 3.75 m out at Height 3.
                l.transform.position = s.Foot + s.Facing * Mathf.Clamp(3 + 0.25f * s.Height, 3, 8) + up * 3;
                var o = l.AddComponent<Light>();
                o.type = LightType.Point;
                o.shadows = LightShadows.None;
                o.renderMode = LightRenderMode.ForceVertex;
                // not on the scenery layer
                o.cullingMask = Daylight.Lit & ~Scenery;
                o.range = 26;
                o.intensity = 0;
                o.enabled = false;
                b.Lamps.Add(o);
            }
            // Logs the number of stretches, how they were found and the time taken in
            // milliseconds.
            Keystone.Kit.Log("Natural Light", "the windows of " + b.Name + ": " + stretches.Count
                + " lit stretches of wall " + (b.Found ? "found from " + bits.Count + " glowing bits" : "guessed at by rays")
                + ", in " + Mathf.RoundToInt(1000 * (Time.realtimeSinceStartup - began)) + " ms");
        }

        // glowing bits gathered by the way they face into walls, and each wall into stretches
        static void Facades(List<GlowMap.Bit> bits, Vector3 middle, Vector3 up, Vector3 north, Vector3 east, List<Patch> into)
        {
            // Sixteen bins, one for each 22.5-degree sector of compass bearing.
            var faces = new List<GlowMap.Bit>[16];
            foreach (var bit in bits)
            {
                var tangent = Vector3.ProjectOnPlane(bit.Facing, up);
                if (tangent.sqrMagnitude < 0.75f) continue;      // a roof, or near enough
                tangent.Normalize();
                // The facing's bearing from north toward east, rounded to the nearest sector; the
                // double modulo folds negatives round, so -30 degrees rounds to sector -1, which
                // becomes 15.
                int i = (Mathf.RoundToInt(Mathf.Atan2(Vector3.Dot(tangent, east), Vector3.Dot(tangent, north)) / (22.5f * Mathf.Deg2Rad)) % 16 + 16) % 16;
                (faces[i] ?? (faces[i] = new List<GlowMap.Bit>())).Add(bit);
            }
            // and each wall split into rows outward, then into runs along it
            for (int i = 0; i < 16; i++)
            {
                var wall = faces[i];
                if (wall == null) continue;
                var facing = Vector3.zero;
                // The wall's facing is the area-weighted mean of its bits' horizontal facings; if
                // they cancel out, the wall is skipped.
                foreach (var bit in wall) facing += Vector3.ProjectOnPlane(bit.Facing, up).normalized * bit.Area;
                if (facing.sqrMagnitude < 1e-10f) continue;
                facing.Normalize();
                var along = Vector3.Cross(up, facing);
                // Sorted by distance out along the facing, so the bits split into rows wherever
                // neighbours are 3 m or more apart.
                wall.Sort((p, q) => Vector3.Dot(p.At - middle, facing).CompareTo(Vector3.Dot(q.At - middle, facing)));
                // z walks the sorted bits, and a row from a up to z is closed at the end of the
                // list or at a gap; each row's runs along the wall are split the same way, at gaps
                // of 10 m or more.
                for (int a = 0, z = 1; z <= wall.Count; z++)
                {
                    if (z < wall.Count && Vector3.Dot(wall[z].At - wall[z - 1].At, facing) < 3) continue;
                    var band = wall.GetRange(a, z - a);
                    band.Sort((p, q) => Vector3.Dot(p.At - middle, along).CompareTo(Vector3.Dot(q.At - middle, along)));
                    for (int s = 0, f = 1; f <= band.Count; f++)
                    {
                        if (f < band.Count && Vector3.Dot(band[f].At - band[f - 1].At, along) < 10) continue;
                        Stretch(band, s, f, up, facing, along, into);
                        s = f;
                    }
                    a = z;
                }
            }
        }

        static void Stretch(List<GlowMap.Bit> wall, int from, int to, Vector3 up, Vector3 facing, Vector3 along, List<Patch> into)
        {
            // Gathers one run of bits into a patch: an area-weighted centre, the spread along the
            // wall measured from the first bit, the mean depth out along the facing, and the
            // lowest glowing height.
            float area = 0;
            float lo = float.MaxValue, hi = float.MinValue;
            float beyond = 0;
            float lowest = float.MaxValue;
            var sum = Vector3.zero;
            var start = wall[from].At;
            for (int k = from; k < to; k++)
            {
                var bit = wall[k];
                area += bit.Area;
                sum += bit.At * bit.Area;
                beyond += Vector3.Dot(bit.At - start, facing) * bit.Area;
                float across = Vector3.Dot(bit.At - start, along);
                lo = Mathf.Min(lo, across);
                hi = Mathf.Max(hi, across);
                lowest = Mathf.Min(lowest, Vector3.Dot(bit.At, up));
            }
            if (area < 2) return;                                // a bit or two, not a window
            sum /= area;
            beyond /= area;

            // something standing right in front of the glass
            if (Physics.Raycast(sum + facing * 0.3f, facing, 2.5f, Scenery, QueryTriggerInteraction.Ignore)) return;

            // The foot is the middle of the run along the wall, 0.4 m out from its mean plane,
            // then brought to the lowest glowing bit's height.
            var foot = start + along * ((lo + hi) * 0.5f) + facing * (beyond + 0.4f);
            float h = Vector3.Dot(foot, up);
            foot += up * (lowest - h);                            // down to the lowest glowing bit
            // The ray starts 0.5 m above that point, so ground must lie within 120 m below it;
            // without ground the stretch is dropped.
            if (!Physics.Raycast(foot + up * 0.5f, -up, out var hit, 120, Scenery, QueryTriggerInteraction.Ignore)) return;
            foot = hit.point;
            float height = Vector3.Dot(sum, up) - Vector3.Dot(foot, up);
            if (height < -0.5f) return;                          // glass set into the ground, no light there
            // Half adds 1 m to each side, with 1.5 m at least: bits spread from -2 to 6 m along
            // the wall give a Half of 5.
            into.Add(new Patch { Foot = foot, Facing = facing, Along = along,
                Half = Mathf.Max(1.5f, (hi - lo) * 0.5f + 1), Height = Mathf.Max(0.5f, height), Glass = area });
        }

        // where nothing glows to read: rays in from around the building to its walls, each wall met a stretch of its own
        static void Guess(Building b, Vector3 middle, Vector3 up, Vector3 north, Vector3 east, List<Patch> into)
        {
            // how far out the walls of the building are, from their box
            var half = new Vector2(
                Vector3.Dot(b.Glowing.extents, new Vector3(Mathf.Abs(east.x), Mathf.Abs(east.y), Mathf.Abs(east.z))),
                Vector3.Dot(b.Glowing.extents, new Vector3(Mathf.Abs(north.x), Mathf.Abs(north.y), Mathf.Abs(north.z)))).magnitude + 15;
            // half is the length of the box's reach along east and north, plus 15 m. The rays are
            // spaced about 40 m apart round that circle, 6 to 20 of them: a half of 45 m gives 7.
            int rays = Mathf.Clamp(Mathf.RoundToInt(2 * Mathf.PI * half / 40), 6, 20);
            // Stops once 12 stretches are found.
            for (int n = 0; n < rays && into.Count < 12; n++)
            {
                // Offset by half a step, so no ray points exactly north.
                float angle = (n + 0.5f) / rays * 2 * Mathf.PI;
                var dir = north * Mathf.Cos(angle) + east * Mathf.Sin(angle);
                // Finds the ground at that radius from 150 m up; then, 4 m above it, a ray runs
                // level in toward the middle, up to 1.2 times the radius, to meet a wall.
                if (!Physics.Raycast(middle + dir * half + up * 150, -up, out var first, 400, Scenery, QueryTriggerInteraction.Ignore)) continue;
                var top = first.point + up * 4;
                var inward = Vector3.ProjectOnPlane(middle - top, up).normalized;
                if (!Physics.Raycast(top, inward, out var wall, half * 1.2f, Scenery, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(Vector3.Dot(wall.normal, up)) > 0.5f) continue;     // a roof's edge, not a wall
                var facing = Vector3.ProjectOnPlane(wall.normal, up).normalized;
                var foot = wall.point + facing * 0.4f;
                if (Physics.Raycast(foot + up * 2, -up, out var got, 60, Scenery, QueryTriggerInteraction.Ignore)) foot = got.point;
                // A guessed stretch is 20 m long and 3 m high, with 12 m² of glass.
                into.Add(new Patch { Foot = foot, Facing = facing, Along = Vector3.Cross(up, facing), Half = 10, Height = 3, Glass = 12f });
            }
        }

        // Before a camera draws: the glow cards face it and are sized by their distance from it,
        // and each beam ribbon turns about its own line to face it.
        void Face(Camera cam)
        {
            // only the two world cameras
            if (cam == null || sites.Count == 0) return;
            var name = cam.name;
            if (name != "Camera 00" && name != "Camera 01") return;
            var eye = cam.transform;
            foreach (var site in sites)
            {
                // Sites unbuilt or dark are skipped; LateUpdate has already set On for this frame
                // before any camera draws.
                if (site.Rig == null || site.On <= 0) continue;
                for (int k = 0; k < Each; k++)
                {
                    var head = site.Heads[k];
                    if (head == null) continue;
                    float metres = (head.position - eye.position).magnitude;
                    // The card copies the camera's rotation, so it lies square to the view.
                    head.rotation = eye.rotation;
                    // About 5.5 cm per metre of distance, between 2.2 and 90 m: 5.5 m at 100 m, 55
                    // m at 1000 m.
                    float span = Mathf.Clamp(0.055f * metres, 2.2f, 90);
                    if (site.Fixtures[k] != null)
                    {
                        // a real fixture's glow fades as it is seen from the side or from behind
                        float facing = Vector3.Dot(site.Rig.transform.TransformDirection(site.Aims[k]), (eye.position - head.position) / Mathf.Max(metres, 0.001f));
                        // facing is the cosine between the lamp's aim and the line to the eye: the
                        // card is full size at 0.65 and above and gone at -0.05 or below, with 1.3
                        // m as the least size before that fade.
                        span = Mathf.Clamp(0.055f * metres, 1.3f, 90) * Mathf.Clamp01((facing + 0.05f) / 0.7f);
                    }
                    // Divided by the parent's world scale, so the card's size in the world is span
                    // itself.
                    var scale = head.parent != null ? head.parent.lossyScale : Vector3.one;
                    head.localScale = new Vector3(
                        span / Mathf.Max(scale.x, 0.0001f),
                        span / Mathf.Max(scale.y, 0.0001f),
                        span / Mathf.Max(scale.z, 0.0001f));
                    var ribbon = site.Beams[k];
                    var show = site.BeamShows[k];
                    // Beams are rebuilt only while LateUpdate has them enabled.
                    if (ribbon == null || show == null || !show.enabled) continue;

                    // The beam keeps its line from the glass, and toward the camera it rolls like a ribbon.
                    var here = show.transform;
                    var end = site.BeamEnds[k];
                    // toward is the eye in the beam's own space, the space the far end is kept in.
                    var toward = here.InverseTransformPoint(eye.position);
                    // side is square both to the beam and to the line from a point 30 % along it
                    // to the eye, so the ribbon's face turns toward the camera; when the eye lies
                    // on that line there is no side, and the beam keeps its last shape.
                    var side = Vector3.Cross(end.normalized, toward - end * 0.3f);
                    if (side.sqrMagnitude < 1e-6f) continue;
                    side.Normalize();
                    // undoing the scale the beam is drawn at
                    float back = 1 / Mathf.Max(here.lossyScale.x, 0.0001f);
                    for (int i = 0; i <= BeamCuts; i++)
                    {
                        float frac = Cut(i);
                        // Half-widths run from 0.425 m at the glass to 15 m at the far end, each
                        // cut taking its fraction of the way; the middle vertex of each cut lies
                        // on the beam's line.
                        float half = Mathf.Lerp(BeamNarrow, BeamWide, frac) * 0.5f * back;
                        var mid = end * frac;
                        beamCorners[i * 3] = mid - side * half;
                        beamCorners[i * 3 + 1] = mid;
                        beamCorners[i * 3 + 2] = mid + side * half;
                    }
                    // Assigning copies the buffer into this mesh, so the same buffer can serve the
                    // next beam.
                    ribbon.vertices = beamCorners;
                    // The bounds follow the new vertices, so culling uses the beam's current
                    // shape.
                    ribbon.RecalculateBounds();
                }
            }
        }

        // the beam's corners, three across each cut, reused for every beam
        static readonly Vector3[] beamCorners = new Vector3[(BeamCuts + 1) * 3];

        // the warm light of lit windows
        static readonly Color WindowLamp = new Color(1.0f, 0.86f, 0.66f);
    }
}
