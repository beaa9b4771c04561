/*
 * Finds the glowing lamp meshes under the space centre's facilities and launch sites. At night it
 * lays soft light pools on the ground beneath them, draws camera-facing halos over them, and
 * places a few real point lights near the active vessel. LateUpdate drives the work: it calls Look
 * a limited number of times to turn lamp renderers into Rows, fades each row's On toward its night
 * level, builds the row's rig the first time it lights, and tints the rig's meshes. Face runs
 * before each camera culls and turns the halo quads of shown rows toward that camera by rewriting
 * the vertices Build laid in rig space. OnDestroy removes the rigs and the near lights.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
    /// <summary>
    /// The once flag is false, so a fresh instance comes with each system spawn, and its Awake
    /// clears any rigs left behind by name.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.PSystemSpawn, false)]
    public sealed class RunwayLamps : MonoBehaviour
    {
        /// <summary>
        /// Caps both the number of real point lights near the vessel and how many transforms IsLamp
        /// checks on the way up.
        /// </summary>
        private const int Nearby = 6;
        private const string Mark = "Natural Light";
        /// <summary>
        /// Half-length and half-width of a pool quad in metres at size 1, so a typical lamp lights
        /// a 30 by 20 m patch along and across its row.
        /// </summary>
        private const float PoolAlong = 15f;
        private const float PoolAcross = 10f;
        /// <summary>
        /// Pool and halo brightness factors that LateUpdate multiplies into the lamp colour.
        /// </summary>
        private const float PoolLight = 0.5f;
        private const float GlowLight = 0.22f;
        /// <summary>
        /// One block is reused for both pools and glows, so LateUpdate clears it before each fill.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        /// <summary>
        /// Emptied in OnDestroy and whenever no row is lit.
        /// </summary>
        public static string Report = "";
        private static readonly Color Lamp = new Color(1f, 0.90f, 0.74f);

        // Where they are now.
        private sealed class Row
        {
            public string Name;
            public Transform At;
            public Renderer Shown;
            /// <summary>
            /// Lamp centres in the At transform's local space, so they follow the model; Nearest
            /// turns them back into world positions each frame.
            /// </summary>
            public Vector3[] Spots;
            /// <summary>
            /// The row's lengthwise direction, also in At's local space.
            /// </summary>
            public Vector3 Along;
            /// <summary>
            /// Lamp centres in the rig's local space; Build fills them and Face reads them.
            /// </summary>
            public Vector3[] Lamps;
            /// <summary>
            /// Each lamp's size relative to the place's median lamp, from 0.8 to 1.8.
            /// </summary>
            public float[] Sizes;
            public GameObject Rig;
            public MeshRenderer Pools;
            public MeshRenderer Glows;
            public Mesh GlowMesh;
            /// <summary>
            /// Four vertices per lamp; Face overwrites them in place and hands the array back to
            /// the mesh.
            /// </summary>
            public Vector3[] GlowCorners;
            public TimeOfDayAnimation Clock;
            /// <summary>
            /// The row's fade from 0 to 1; it scales every tint and the near lights.
            /// </summary>
            public float On;
        }

        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Renderers already examined, so repeated Looks skip them and no renderer gets two rows.
        /// </summary>
        private readonly HashSet<Renderer> looked = new HashSet<Renderer>();
        private readonly Light[] near = new Light[Nearby];
        /// <summary>
        /// The first Look waits until 2 s after the level loads.
        /// </summary>
        private float nextLook = 2f;
        /// <summary>
        /// Counts Looks; LateUpdate stops calling Look after six.
        /// </summary>
        private int looks;

        private void Awake()
        {
            Daylight.Setup();
            Camera.onPreCull += Face;
            foreach (MeshRenderer mr in FindObjectsOfType<MeshRenderer>())
            {
                // A mesh named with the rig prefix is a leftover, and when its parent carries the
                // prefix too, the whole rig object goes.
                if (mr != null && mr.name.StartsWith(Mark + " runway lamps"))
                    Destroy(mr.transform.parent != null && mr.transform.parent.name.StartsWith(Mark + " runway lamps") ? mr.transform.parent.gameObject : mr.gameObject);
            }
        }

        private void OnDestroy()
        {
            Camera.onPreCull -= Face;
            foreach (Row row in rows)
                if (row.Rig != null) Destroy(row.Rig);
            rows.Clear();
            foreach (var l in near)
                if (l != null) Destroy(l.gameObject);
            Report = "";
        }

        // ----- Finding the accent lamps --------------------------------------

        // Accent lamps have "light" in their name, or one of their parents has.
        private static bool IsLamp(Transform t, Transform place)
        {
            // Walks at most six transforms, starting with the renderer's own, and stops before the
            // place root, so the facility's own name never counts.
            for (int i = 0; t != null && t != place && i < Nearby; i++, t = t.parent)
            {
                if (t.name.IndexOf("light", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private void Look()
        {
            PSystemSetup ps = PSystemSetup.Instance;
            if (ps == null || Daylight.Body == null) return;

            List<KeyValuePair<Transform, string>> places = new List<KeyValuePair<Transform, string>>();
            // Each list is read in its own guard, so a throw while reading facilities still lets
            // launch sites be read.
            try
            {
                if (ps.SpaceCenterFacilities != null)
                    foreach (PSystemSetup.SpaceCenterFacility f in ps.SpaceCenterFacilities)
                        if (f != null && f.facilityTransform != null)
                            places.Add(new KeyValuePair<Transform, string>(f.facilityTransform, f.name));
            }
            catch (System.Exception) { }
            try
            {
                if (ps.LaunchSites != null)
                    foreach (LaunchSite s in ps.LaunchSites)
                        if (s != null && s.launchSiteTransform != null)
                            places.Add(new KeyValuePair<Transform, string>(s.launchSiteTransform, s.name));
            }
            catch (System.Exception) { }

            Vector3 here = Daylight.Here;
            foreach (KeyValuePair<Transform, string> place in places)
            {
                Transform root = place.Key;
                if (!root.gameObject.activeInHierarchy) continue;
                // Places farther than 6 km are skipped this time, and their renderers are not
                // marked, so a later Look can still take them.
                if ((root.position - here).sqrMagnitude > 6000f * 6000f) continue;
                float began = Time.realtimeSinceStartup;

                // Every light-shaped thing under the buildings, and what it glows like.
                List<KeyValuePair<Renderer, List<GlowMap.Bit>>> found = new List<KeyValuePair<Renderer, List<GlowMap.Bit>>>();
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r is ParticleSystemRenderer || looked.Contains(r)) continue;
                    if (!IsLamp(r.transform, root)) continue;
                    looked.Add(r);                         // not every frame, please

                    List<GlowMap.Bit> hot = new List<GlowMap.Bit>();
                    Material[] ms = r.sharedMaterials;
                    for (int m = 0; m < ms.Length; m++)
                        if (GlowMap.Glows(ms[m])) GlowMap.Find(r, m, 4000, hot);
                    // A renderer with no hot bits makes no row but stays in looked, so it is not
                    // searched again.
                    if (hot.Count > 0) found.Add(new KeyValuePair<Renderer, List<GlowMap.Bit>>(r, GlowMap.Spots(hot, 2.5f)));
                }
                if (found.Count == 0) continue;

                // How big a lamp is, to put a pool under it.
                List<Vector3> all = new List<Vector3>();
                List<float> areas = new List<float>();
                foreach (KeyValuePair<Renderer, List<GlowMap.Bit>> f in found)
                    foreach (GlowMap.Bit b in f.Value)
                    {
                        all.Add(b.At);
                        areas.Add(b.Area);
                    }
                areas.Sort();
                // This is the median area. With four bits, index 2 is picked, the upper of the
                // middle two; the 1e-4 floor keeps the division in Sizes finite.
                float typical = Mathf.Max(areas[areas.Count / 2], 1e-4f);

                // Which way the lamps run, flat on the ground.
                Vector3 outward = (all[0] - Daylight.Body.position).normalized;
                Vector3 up = Vector3.ProjectOnPlane(Daylight.Body.transform.up, outward).normalized;
                // One lengthwise direction is shared by every mesh of the place.
                Vector3 along = GlowMap.Lengthwise(all, outward, up);

                foreach (KeyValuePair<Renderer, List<GlowMap.Bit>> f in found)
                {
                    Transform mesh = f.Key.transform;
                    Row row = new Row
                    {
                        Name = place.Value + "/" + mesh.name,
                        At = mesh, Shown = f.Key,
                        Spots = new Vector3[f.Value.Count],
                        Sizes = new float[f.Value.Count],
                    };
                    for (int k = 0; k < f.Value.Count; k++)
                    {
                        row.Spots[k] = mesh.InverseTransformPoint(f.Value[k].At);
                        // Example: a bit with four times the typical area gives sqrt 4 = 2,
                        // clamped to 1.8. An equal area gives 1, and a quarter gives 0.5, raised
                        // to 0.8.
                        row.Sizes[k] = Mathf.Clamp(Mathf.Sqrt(f.Value[k].Area / typical), 0.8f, 1.8f);
                    }
                    row.Along = mesh.InverseTransformDirection(along);
                    // ClockOf climbs all the way to the scene root, not just to the place.
                    row.Clock = ClockOf(mesh);
                    rows.Add(row);
                }

                Keystone.Kit.Log(Mark, "the lamps of " + place.Value + ": " + all.Count + " in " + found.Count + " meshes, found in " + Mathf.RoundToInt(1000f * (Time.realtimeSinceStartup - began)) + " ms");
            }
        }

        // The model's own day and night animation, if it has one.
        private static TimeOfDayAnimation ClockOf(Transform at)
        {
            for (Transform t = at; t != null; t = t.parent)
            {
                TimeOfDayAnimation clock = t.GetComponent<TimeOfDayAnimation>();
                if (clock != null) return clock;
            }
            return null;
        }

        // ----- The glow of a lamp --------------------------------------------

        // A halo each lamp has: a tight hot core and a broad haze, fading to nothing.
        private static Material Halo()
        {
            // Built on first need and shared by every row and instance. With no additive shader it
            // returns null, and the next call tries again.
            if (halo != null) return halo;
            Shader sh = Pools.Additive();
            if (sh == null) return null;

            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = Mark + " lamp glow" };
            Color32[] pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres map to -1..1, so r is near 0 at the middle and 1 at the edge
                    // midpoints.
                    float dx = (x + 0.5f) / n * 2f - 1f;
                    float dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // A Gaussian core of radius 0.09 plus a slowly falling haze of scale 0.18,
                    // each worth half. At r 0.09 this gives 0.5/e + 0.5/1.25 ≈ 0.58.
                    float v = 0.5f * Mathf.Exp(-(r / 0.09f) * (r / 0.09f))
                            + 0.5f / (1f + (r / 0.18f) * (r / 0.18f));
                    // Pools.Ramp over radius 0.6 to 1 scales the value down toward the rim.
                    v *= 1f - Pools.Ramp(0.6f, 1f, r);
                    byte b = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(v));
                    pixels[x + y * n] = new Color32(b, b, b, 255);
                }
            t.SetPixels32(pixels);
            // Builds the mip maps, then makes the texture no longer readable from script.
            t.Apply(true, true);

            var m = new Material(sh) { mainTexture = t, name = Mark + " lamp glow" };
            halo = m;
            return halo;
        }

        // ----- This runway's lamps -------------------------------------------
        // One mesh of pools on the ground, one of glows.

        private void Build(Row row)
        {
            CelestialBody body = Daylight.Body;
            // The marked name lets a later Awake find the rig. Parenting to the lamp mesh keeps it
            // attached as the model moves.
            row.Rig = new GameObject(Mark + " runway lamps at " + row.Name);
            row.Rig.transform.SetParent(row.At, false);

            // Pools lie along the lamps' row, flat on the ground: up is away from the planet.
            Vector3 sumW = Vector3.zero;
            List<Vector3> spotsW = new List<Vector3>();
            foreach (Vector3 s in row.Spots)
            {
                Vector3 p = row.At.TransformPoint(s);
                spotsW.Add(p);
                sumW += p;
            }
            // The centroid gives this row its own outward normal, and along is flattened against
            // it below.
            sumW /= spotsW.Count;
            Vector3 outward = (sumW - body.position).normalized;
            Vector3 along = Vector3.ProjectOnPlane(row.At.TransformDirection(row.Along), outward).normalized;
            Vector3 across = Vector3.Cross(outward, along);
            Matrix4x4 toMesh = row.Rig.transform.worldToLocalMatrix;

            List<Vector3> ground = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<Color> colour = new List<Color>();
            List<int> tri = new List<int>();
            for (int s = 0; s < spotsW.Count; s++)
            {
                Vector3 o = spotsW[s];
                float w = row.Sizes[s];
                // Size scales both extents; at 1.8 the half extents are 27 by 18 m.
                Vector3 w1 = along * (PoolAlong * w), w2 = across * (PoolAcross * w);
                Pools.Lay(o - w1 - w2, o - w1 + w2, o + w1 + w2, o + w1 - w2, outward,
                    4, toMesh, float.NaN, ground, uv, colour, tri, 1f);
            }
            Material m = Pools.Round();
            if (m != null)
                row.Pools = Pools.Show(Mark + " runway lamps' pools", row.Rig.transform,
                    Pools.Make(Mark + " runway lamps' pools", ground, uv, colour, tri), m);

            Material halo = Halo();
            // Without a halo material the row keeps its pools, but Glows, GlowMesh and Lamps stay
            // null, so Face skips it.
            if (halo == null) return;
            int n = spotsW.Count;
            List<Vector3> corner = new List<Vector3>();
            List<Vector2> glowUV = new List<Vector2>();
            List<Color> glowColour = new List<Color>();
            List<int> glowTri = new List<int>();
            Bounds box = new Bounds();
            for (int s = 0; s < n; s++)
            {
                Vector3 o = toMesh.MultiplyPoint3x4(spotsW[s]);
                if (s == 0) box = new Bounds(o, Vector3.zero);
                else box.Encapsulate(o);
                for (int j = 0; j < 4; j++)
                {
                    // All four corners start at the lamp centre; Face spreads them out before each
                    // draw.
                    corner.Add(o);
                    // Alpha is 0.6 times the size, so size 1 gives 0.6 and size 1.8 reaches the
                    // cap of 1.
                    glowColour.Add(new Color(1f, 1f, 1f, Mathf.Clamp01(0.6f * row.Sizes[s])));
                }
                glowUV.Add(new Vector2(0, 0)); glowUV.Add(new Vector2(1, 0));
                glowUV.Add(new Vector2(1, 1)); glowUV.Add(new Vector2(0, 1));
                int q = s * 4;
                // Each quad is listed in both windings, so it shows from either side.
                glowTri.Add(q); glowTri.Add(q + 2); glowTri.Add(q + 1);      // one side
                glowTri.Add(q); glowTri.Add(q + 3); glowTri.Add(q + 2);
                glowTri.Add(q); glowTri.Add(q + 1); glowTri.Add(q + 2);      // and the other
                glowTri.Add(q); glowTri.Add(q + 2); glowTri.Add(q + 3);
            }
            row.GlowMesh = Pools.Make(Mark + " runway lamps' glow", corner, glowUV, glowColour, glowTri);
            // The vertices are rewritten on every camera pre-cull.
            row.GlowMesh.MarkDynamic();
            // Expand adds 80 to the box's size, 40 on each side. The bounds are fixed here and
            // must cover the corners Face moves away from the lamp centres.
            box.Expand(80f);                 // room for the glows turned to the camera
            row.GlowMesh.bounds = box;
            row.GlowCorners = corner.ToArray();
            row.Lamps = new Vector3[n];
            for (int s = 0; s < n; s++) row.Lamps[s] = toMesh.MultiplyPoint3x4(spotsW[s]);
            row.Glows = Pools.Show(Mark + " runway lamps' glow", row.Rig.transform, row.GlowMesh, halo);
        }

        // ----- Every frame ---------------------------------------------------

        private void LateUpdate()
        {
            bool outside = Daylight.Near && Daylight.Body != null && Daylight.On && Daylight.Runway != null && !MapView.MapIsEnabled;

            // Look runs at most six times, at least 5 s apart, and only while outside holds.
            if (outside && looks < 6 && Time.timeSinceLevelLoad > nextLook)
            {
                nextLook = Time.timeSinceLevelLoad + 5f; looks++;
                Look();
            }

            // A missing setting counts as full strength.
            float strength = Daylight.RunwayLight ?? 1f;
            // SunUp 0.03 gives 0, 0.005 gives 0.5, and -0.02 or lower gives 1.
            float darkness = Mathf.InverseLerp(0.03f, -0.02f, Daylight.SunUp);

            int spots = 0, buildings = 0;
            foreach (Row row in rows)
            {
                // When the model is gone, its rig is destroyed and the row stays with Rig null;
                // the continue keeps Build from running on it.
                if (row.At == null)
                {
                    if (row.Rig != null) Destroy(row.Rig);
                    row.Rig = null;
                    continue;
                }

                bool isShown = row.Shown != null && row.Shown.enabled && row.Shown.gameObject.activeInHierarchy;
                // Rows more than 8 km from Daylight.Here fade out.
                isShown &= (row.At.position - Daylight.Here).sqrMagnitude < 8000f * 8000f;

                // Its own clock if its model has one.
                float wanted = outside && isShown
                    ? (row.Clock != null ? Mathf.Clamp01(row.Clock.emissiveColor.a) : darkness)
                    : 0f;
                // Moves at 0.6 per second with the step capped at 0.1 s, so 0 to 1 takes about 1.7
                // s. When not outside, it drops to 0 at once.
                row.On = outside
                    ? Mathf.MoveTowards(row.On, wanted, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 0.6f)
                    : 0f;

                bool lit = row.On > 0.002f;

                // Built lazily at first light, so rows that never light cost no meshes.
                if (lit && row.Rig == null) Build(row);
                if (row.Rig == null) continue;
                if (row.Pools != null) row.Pools.enabled = lit;
                if (row.Glows != null) row.Glows.enabled = lit;
                if (!lit) continue;

                buildings++; spots += row.Spots.Length;
                float k = row.On * strength;
                block.Clear();
                // At k = 1 the pool tint is the lamp colour halved: (0.5, 0.45, 0.37).
                block.SetColor("_TintColor", new Color(Lamp.r * PoolLight * k, Lamp.g * PoolLight * k, Lamp.b * PoolLight * k, 0.5f));
                if (row.Pools != null) row.Pools.SetPropertyBlock(block);
                block.Clear();
                block.SetColor("_TintColor", new Color(Lamp.r * GlowLight * k, Lamp.g * GlowLight * k, Lamp.b * GlowLight * k, 0.5f));
                if (row.Glows != null) row.Glows.SetPropertyBlock(block);
            }

            Nearest(outside, strength);
            Report = buildings > 0 ? "Runway lamps lighting the ground: " + spots + "." : "";
        }

        // The few nearest the vessel light it for real.
        private readonly List<KeyValuePair<float, Vector3>> close = new List<KeyValuePair<float, Vector3>>();

        private void Nearest(bool wanted, float strength)
        {
            close.Clear();
            // Lights near a vessel only in flight, once flight globals are ready.
            Vessel v = wanted && HighLogic.LoadedSceneIsFlight && FlightGlobals.ready ? FlightGlobals.ActiveVessel : null;
            if (v != null)
            {
                Vector3 you = v.CoM;
                foreach (Row row in rows)
                {
                    if (row.Rig == null || row.On <= 0.002f || row.At == null) continue;
                    for (int s = 0; s < row.Spots.Length; s++)
                    {
                        Vector3 at = row.At.TransformPoint(row.Spots[s]);
                        float d = (at - you).sqrMagnitude;
                        // 2430 is a squared distance, so only lamps within about 49.3 m count.
                        if (d < 2430f)
                            close.Add(new KeyValuePair<float, Vector3>(d, at + (you - at).normalized * 0.2f + (Vector3)FlightGlobals.getUpAxis(at) * 0.8f));
                    }
                }
                close.Sort((a, b) => a.Key.CompareTo(b.Key));
            }

            float on = 0f;
            // Every near light uses the brightest row's On, not that of the row its lamp belongs
            // to.
            foreach (Row row in rows) on = Mathf.Max(on, row.On);

            for (int i = 0; i < Nearby; i++)
            {
                if (i >= close.Count)
                {
                    // Surplus lights are disabled rather than destroyed, and are reused later.
                    if (near[i] != null && near[i].enabled) near[i].enabled = false;
                    continue;
                }
                if (near[i] == null)
                {
                    near[i] = new GameObject(Mark + " runway lamp " + i).AddComponent<Light>();
                    near[i].type = LightType.Point;
                    near[i].shadows = LightShadows.None;
                    near[i].renderMode = LightRenderMode.ForcePixel;
                    // Lights everything in Daylight.Lit except layer 15.
                    near[i].cullingMask = Daylight.Lit & ~(1 << 15);
                    near[i].color = Lamp;
                }
                Light l = near[i];
                l.enabled = true;
                l.transform.position = close[i].Value;
                l.range = 45f;
                // Example: a fully on row at strength 1 gives 1.1.
                l.intensity = 1.1f * on * strength;
            }
        }

        // ----- Painting them -------------------------------------------------

        private static Material halo;

        private void Face(Camera cam)
        {
            // Skips cameras that draw into render textures.
            if (cam == null || rows.Count == 0 || cam.targetTexture != null)
                return;
            // Only cameras that render layer 15 turn the quads.
            if ((cam.cullingMask & (1 << 15)) == 0) return;
            Transform tr = cam.transform;
            Vector3 eye = tr.position;
            Vector3 right = tr.right, up = tr.up;
            foreach (Row row in rows)
            {
                if (row.Glows == null || !row.Glows.enabled || row.GlowMesh == null || row.Lamps == null) continue;
                Transform m = row.Glows.transform;
                Matrix4x4 w = m.worldToLocalMatrix;
                // Converts world metres into the rig's local units, using only the x scale.
                float sc = 1f / Mathf.Max(m.lossyScale.x, 1e-4f);
                Vector3 side = w.MultiplyVector(right).normalized;
                Vector3 top = w.MultiplyVector(up).normalized;
                Vector3[] c = row.GlowCorners;
                Vector3 seen = w.MultiplyPoint3x4(eye);
                for (int s = 0; s < row.Spots.Length; s++)
                {
                    Vector3 lamp = row.Lamps[s];
                    Vector3 to = seen - lamp;
                    float metres = to.magnitude * Mathf.Max(m.lossyScale.x, 1e-4f);
                    // At 100 m, 0.02·100 = 2 is raised to 2.4; at 500 m it gives 10; at 1000 m it
                    // gives 20, capped at 16. Each is then scaled by the lamp's size.
                    float size = Mathf.Clamp(0.02f * metres, 2.4f, 16f) * row.Sizes[s] * sc;
                    // Pulled toward the camera by 1.6 sizes, but never more than half the
                    // distance, so the quad stays between the lamp and the eye.
                    Vector3 at = lamp + to.normalized * Mathf.Min(1.6f * size, 0.5f * to.magnitude);
                    Vector3 wd = side * size, h = top * size;
                    c[s * 4] = at - wd - h;
                    c[s * 4 + 1] = at + wd - h;
                    c[s * 4 + 2] = at + wd + h;
                    c[s * 4 + 3] = at - wd + h;
                }
                // Each camera's pre-cull writes these, so each camera draws quads turned toward
                // itself.
                row.GlowMesh.vertices = c;
            }
        }
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class LightAtStart : MonoBehaviour
    {
        /// <summary>
        /// Runs once at startup: it calls Daylight.Setup, then removes its own object.
        /// </summary>
        private void Awake() { Daylight.Setup(); Destroy(gameObject); }
    }
}
