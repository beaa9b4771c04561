/*
 * Each frame, after the game's Update calls, Work gathers the planets, moons and craft in view. It
 * gives each a magnitude from its size, its distance, the share of its lit side facing the eye,
 * any eclipse, and its distance from the game's star compared with the home world's orbit. It
 * keeps the brightest Most of them and writes each as two additive quads into one mesh centred on
 * the sky camera, inside the sky cube. The quads sample a generated picture of soft spots, one
 * spot per doubling of brightness. Update only paces Daylight's face lookups, Build grows the mesh
 * before Work writes into it, and Area caches craft sizes by part count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Keystone;

namespace NaturalLight
{
    // Bodies and craft too far or too small for the game to show well, drawn as points of light
    // over the sky at the brightness they would have. Not drawn in the map view.
    [KSPAddon(KSPAddon.Startup.EveryScene, false), DefaultExecutionOrder(150)]
    public sealed class FarLights : MonoBehaviour
    {
        // The picture: a soft spot on a grid of squares, each one brightness-doubling up from the last.
        private const int Levels     = 14;      // how many brightness-doublings the picture spans
        private const float Least    = 0.25f;   // one square's share of the picture, and the faintest step's brightness
        /// <summary>
        /// 128 pixels: the picture is a 4 by 4 grid of these squares, 512 pixels a side, and one
        /// square spans Least of it in texture coordinates.
        /// </summary>
        private const int Cell       = (int)(Least * 512f);
        private const float Half     = 24f;     // where a star's spot reaches the edge of its box
        private const int Each       = 8;       // a star is two quads -- its own step and the next one up
        /// <summary>
        /// When more points qualify than this, only the lowest magnitudes are kept.
        /// </summary>
        private const int Most       = 48;
        private const float Sigma    = 0.65f;   // the width of the spot's core
        private const float Halo     = 0.06f;   // the share of the light in the wide wings
        /// <summary>
        /// HaloWide sets the wings' width and HaloFall how steeply they fall off, in Spread's halo
        /// term.
        /// </summary>
        private const float HaloWide = 1.6f;
        private const float HaloFall = 1.6f;
        /// <summary>
        /// Work's scale comes out as (Dot / across) squared, so it is 1 when one screen row covers
        /// this many radians and grows as the view narrows.
        /// </summary>
        private const float Dot      = 0.0010692f;
        private const float Brightest = -5f;    // the top step's light, in magnitude

        private GameObject shown;
        private Mesh mesh;
        private Material ink;
        private Texture2D dots;
        /// <summary>
        /// Point slots the mesh holds: a multiple of 8, at most Most.
        /// </summary>
        private int room;
        /// <summary>
        /// Points written last frame, so slots they used and this frame does not are blanked.
        /// </summary>
        private int usedWas;
        private Camera skyCam;
        /// <summary>
        /// The sky control measured last; a different instance means the sky is measured again.
        /// </summary>
        private GalaxyCubeControl skyWas;
        private Renderer face;
        /// <summary>
        /// Running maximum of the sky colour's strongest channel, reset when the sky is rebuilt.
        /// </summary>
        private float brightest;
        /// <summary>
        /// Distance from the sky camera to the nearest sky face, or 500 when none was found.
        /// </summary>
        private float reach;
        /// <summary>
        /// scale, stars and fine are set in Work each frame and read by FromMagnitude.
        /// </summary>
        private float scale;
        private float stars;
        private float fine;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        private static FarLights running;

        private readonly List<Point> points = new List<Point>(64);
        /// <summary>
        /// Eight entries per slot, reallocated by Build together with the mesh's triangles.
        /// </summary>
        private Vector3[] spots = new Vector3[0];
        private Color32[] tints = new Color32[0];
        private Vector2[] places = new Vector2[0];
        /// <summary>
        /// Count last put into Report; -1 makes the next non-zero count rewrite the message.
        /// </summary>
        private int reported = -1;

        /// <summary>
        /// FromMagnitude's result for magnitude 0 when scale and stars are 1; each magnitude
        /// fainter divides it by about 2.512.
        /// </summary>
        private static float zero = 8.7f;
        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Empty when nothing is shown, a reason when the sky is too bright, otherwise the point
        /// count.
        /// </summary>
        public static string Report = "";
        /// <summary>
        /// 1025 samples of x^(1/2.2), interpolated by AsShown.
        /// </summary>
        private static readonly float[] gamma = MakeGamma();
        private static readonly Color Grey = new Color(0.33f, 0.33f, 0.33f);
        /// <summary>
        /// Craft areas by vessel id, valid while the part count matches.
        /// </summary>
        private static readonly Dictionary<Guid, Size> sizes = new Dictionary<Guid, Size>();

        void Awake() { running = this; }
        /// <summary>
        /// The object, mesh, material and texture are all created by this class, so they are
        /// destroyed with it.
        /// </summary>
        void OnDestroy()
        {
            if (running == this) running = null;
            if (shown != null) Destroy(shown);
            if (mesh  != null) Destroy(mesh);
            if (ink   != null) Destroy(ink);
            if (dots  != null) Destroy(dots);
        }

        private void Show(bool on) { if (shown != null && shown.activeSelf != on) shown.SetActive(on); }

        private void Update()
        {
            // At most one unknown body's face is requested per frame. Work skips bodies whose face
            // is unknown, so bodies appear one at a time.
            if (!Daylight.On || Daylight.FarLit == null || !Daylight.FarLit.Value
                || FlightGlobals.Bodies == null) return;

            // one body's face a frame, for any the game has not yet been asked about
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (b != null && !b.isStar && !Daylight.FaceKnown(b)) { Daylight.FaceOf(b); return; }
        }

        private void LateUpdate()
        {
            Work();
        }

        private void Work()
        {
            // Points are gathered from empty each frame; every early return hides the overlay and
            // clears Report.
            points.Clear();
            GalaxyCubeControl gcc = GalaxyCubeControl.Instance;

            if (!Daylight.On || Daylight.FarLit == null || !Daylight.FarLit.Value
                || MapView.MapIsEnabled
                || FlightGlobals.Bodies == null || Planetarium.fetch == null || Planetarium.fetch.Sun == null
                || gcc == null) { Show(false); Report = ""; reported = -1; return; }

            if (skyCam == null) skyCam = Names.CameraNamed("GalaxyCamera", true);
            // The observer's position: the flight camera in flight, otherwise the camera named
            // Camera 00 or the main camera.
            Camera eyes = HighLogic.LoadedSceneIsFlight && FlightCamera.fetch != null
                ? FlightCamera.fetch.mainCamera : (Names.CameraNamed("Camera 00", true) ?? Camera.main);
            if (skyCam == null || eyes == null) { Show(false); Report = ""; reported = -1; return; }

            if (gcc != skyWas)    // the game rebuilding the sky
            {
                skyWas   = gcc;
                // The first face and the colour range are taken afresh from the new sky.
                face     = null; brightest = 0f;
                reach    = 0f;
                // the sky's radius: the distance of its nearest face from the sky camera
                foreach (Renderer r in gcc.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers with the Natural Light prefix are skipped, so this add-on's own
                    // objects are not measured as sky.
                    if (r == null || r.name.StartsWith("Natural Light")) continue;
                    if (face == null) face = r;
                    float d = Vector3.Distance(r.bounds.center, skyCam.transform.position);
                    // Distances of 1 or less ignore renderers centred on the camera; the smallest
                    // of the rest is kept.
                    if (d > 1f && (reach <= 0f || d < reach)) reach = d;
                }
                if (reach <= 0f) reach = 500f;
            }
            float power = Mathf.Max(gcc.maxGalaxyColor.r, Mathf.Max(gcc.maxGalaxyColor.g, gcc.maxGalaxyColor.b));
            brightest = Mathf.Max(brightest, power);
            // the game's colour as it fell on the sky's face
            Color star = gcc.maxGalaxyColor;
            // A property block on the face, when it holds anything, replaces maxGalaxyColor as the
            // colour shown.
            if (face != null) { face.GetPropertyBlock(block); if (!block.isEmpty) star = block.GetColor("_Color"); }
            // A face at half the brightest colour gives stars = 0.5^2.2 ≈ 0.22.
            stars = brightest > 0.0001f ? Mathf.Pow(Mathf.Clamp01(
                Mathf.Max(star.r, Mathf.Max(star.g, star.b)) / brightest), 2.2f) : 1f;

            // the angle one row of the screen covers
            float across = 2f * Mathf.Tan(skyCam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, skyCam.pixelHeight);
            // stars falls under 0.002 once the face is below about 6% of the brightest colour.
            if (stars < 0.002f || across <= 0f)
                                   { Show(false); Report = "Far lights: the stars are out (the sky too bright)."; reported = -1; return; }

            Vector3d at  = eyes.transform.position;
            CelestialBody sunBody = Planetarium.fetch.Sun;     // the star the game draws, which need not be the sun
            // The body whose horizon and air apply: the active vessel's main body in flight, the
            // home body elsewhere.
            CelestialBody near = HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null
                                   ? FlightGlobals.ActiveVessel.mainBody : FlightGlobals.GetHomeBody();
            CelestialBody home = FlightGlobals.GetHomeBody();

            // Fluxes are scaled by (year / distance to the game's star) squared, so an object at
            // the home orbit's distance gets the sunlight unscaled.
            double year = home != null && home.orbit != null ? home.orbit.semiMajorAxis : 13599840256d;

            // the horizon of the body the eye is held to, and the air column above the eye
            Vector3 up = Vector3.up; double dip = -1d; float limb = 0f;
            if (near != null)
            {
                Vector3d d   = at - near.position; double far = d.magnitude;
                double ground = far - near.Radius;
                up = (Vector3)(d / far);
                // dip is the cosine of the cone the body fills below the eye. At twice the radius
                // it is 0.866, a 30° cone around straight down. At or under the surface it is 0.
                dip = System.Math.Sqrt(System.Math.Max(0d, 1d - System.Math.Pow(near.Radius / System.Math.Max(far, near.Radius), 2d)));
                // limb is set only inside the atmosphere: the pressure at the eye's height,
                // divided by 101.325 and by the surface gravity floored at 0.01.
                if (near.atmosphere && ground < near.atmosphereDepth)
                    limb = (float)(near.GetPressure(System.Math.Max(0d, ground)) / 101.325 / System.Math.Max(0.01, near.GeeASL));
            }
            fine = Mathf.Max(0.25f, skyCam.pixelHeight / 1080f);
            float spot = Dot / (fine * across);
            // fine cancels here, leaving scale = (Dot / across)², so halving across quadruples
            // every point's brightness.
            scale = fine * fine * spot * spot;

            // every body but the star the game draws and other stars
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                if (b == null || b == sunBody || b.isStar) continue;
                Vector3d d = b.position - at; double far = d.magnitude;
                // Eyes at or inside 1.01 radii of a body draw no point for it.
                if (far <= b.Radius * 1.01) continue;
                // The angular diameter in screen rows: a radius of 0.001 of the distance with
                // across 0.001 gives 2 rows.
                float ang = (float)(2 * System.Math.Asin(System.Math.Min(1, b.Radius / far)) / across);
                // Bodies over 3 rows across are left to the game's own drawing.
                if (ang > 3f || !Daylight.FaceKnown(b)) continue;
                Add(b.bodyName, (Vector3)(d / far), b.position, far, b.Radius, Daylight.FaceOf(b), b, sunBody, up, dip, limb, ang, year, false, true);
            }

            // every craft but flags, kerbals on EVA and asteroids
            if (Daylight.FarCraft != null && Daylight.FarCraft.Value && FlightGlobals.Vessels != null)
                foreach (Vessel v in FlightGlobals.Vessels)
                {
                    if (v == null || v.vesselType == VesselType.Flag || v.vesselType == VesselType.EVA
                        || v.vesselType == VesselType.SpaceObject || v.mainBody == null) continue;
                    Vector3d there = v.GetWorldPos3D(); Vector3d d = there - at; double far = d.magnitude;
                    // Craft within 200 units of the eye draw no point.
                    if (far < 200d) continue;
                    // The radius of a disc with the craft's side area: area 10 gives about 1.78.
                    double radius = System.Math.Sqrt(Area(v) / System.Math.PI);
                    float ang = (float)(2 * radius / far / across);
                    // Only loaded craft are skipped when large. Unloaded ones stay, because Add
                    // fades by size only for what the game draws.
                    if (ang > 3f && v.loaded) continue;
                    Add(v.vesselName, (Vector3)(d / far), there, far, radius, Grey, v.mainBody, sunBody, up, dip, limb, ang, year, true, v.loaded);
                }

            // too many: keep the brightest
            if (points.Count > Most)
            {
                // Lower magnitude is brighter, so sorting ascending puts the brightest first.
                points.Sort((a, b) => a.Mag.CompareTo(b.Mag));
                points.RemoveRange(Most, points.Count - Most);
            }
            Build(points.Count);       // grow (never shrink) before write
            // With no shader, Build made no object and disabled this component.
            if (shown == null) return;

            // Unrotated and at the sky camera, so a world direction from the eye maps straight to
            // a point on the sky.
            shown.transform.position = skyCam.transform.position;
            shown.transform.rotation = Quaternion.identity;
            // 0.8 of the nearest face's distance keeps every quad inside the sky cube.
            float spread = reach * 0.8f;
            for (int slot = 0; slot < room; slot++)
            {
                // v is the slot's first of eight vertices.
                int v = slot * Each;
                if (slot >= points.Count)
                {
                    // Slots filled last frame but empty now are collapsed and cleared; slots
                    // beyond usedWas are already zero.
                    if (slot < usedWas) for (int c = 0; c < Each; c++) { spots[v + c] = Vector3.zero; tints[v + c] = Clear; }
                    continue;
                }
                Point p  = points[slot];
                float fa = p.Flux * p.Fade;
                Vector3 way   = p.Way;
                // side and above are unit vectors at right angles to way; the axis switches to
                // right when way is nearly vertical.
                Vector3 side  = Vector3.Cross(way, Mathf.Abs(way.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 above = Vector3.Cross(way, side);
                // Half-width of a quad: Half screen rows of angle at distance spread, so one unit
                // of the picture's spot covers one screen row.
                float halfWidth = across * spread * Half;

                Vector3 middle = way * spread;
                Vector3 sideways = side * halfWidth, upward = above * halfWidth;
                // A white Light of (1, 1, 1) becomes 0.5, then about 0.73 after gamma, then 1
                // after the division below.
                float r = AsShown(Mathf.Clamp01(p.Light.r * 0.5f)), g = AsShown(Mathf.Clamp01(p.Light.g * 0.5f)), b = AsShown(Mathf.Clamp01(p.Light.b * 0.5f));
                // the brightest channel is white, so the tint carries the colour alone
                float hot = Mathf.Max(r, Mathf.Max(g, b));
                if (hot > 0f) { r /= hot; g /= hot; b /= hot; }

                // how many doublings above the faintest step this light is, split between two steps
                float notch = Mathf.Log(Mathf.Max(fa, 1e-9f) / Least, 2f);
                int low; float into, held = 1f;
                // fa 0.0625 gives notch −2, so held = 0.25^(1/2.2) ≈ 0.53 on step 0, and the
                // second quad gets weight 0.
                if (notch <= 0f)       { low = 0; into = 0f; held = Mathf.Pow(Mathf.Max(fa, 0f) / Least, 1f / 2.2f); }      // fainter than the faintest step: dimmed
                else if (notch >= Levels - 1) { low = Levels - 1; into = 0f; }
                else       { low = (int)notch; into = notch - low; }

                // fa 8.7 gives notch ≈ 5.12: step 5 with weight 0.88 and step 6 with 0.12. The two
                // quads add up.
                Square(v,     middle, sideways, upward, low,     (1f - into) * held, r, g, b);
                Square(v + 4, middle, sideways, upward, Mathf.Min(low + 1, Levels - 1), into * held, r, g, b);
            }

            usedWas = points.Count;
            // Only the contents change here; the triangles set in Build still apply.
            mesh.vertices = spots; mesh.colors32 = tints; mesh.uv = places;
            // Bounds wider than the sky, centred on the overlay, so the mesh is never culled while
            // the sky is in view.
            mesh.bounds   = new Bounds(Vector3.zero, Vector3.one * (reach * 3));
            Show(points.Count > 0);
            // Report is rebuilt only when the count changes.
            if (points.Count != reported)
            { reported = points.Count;
              Report = points.Count > 0 ? "Far lights: " + points.Count + (points.Count == 1 ? " point" : " points") + " of light in the sky." : ""; }

        }

        /// <summary>A magnitude's brightness on the screen, capped at the picture's top.</summary>
        private float FromMagnitude(float mag)
        {
            // Magnitude 2 with scale and stars at 1 gives 8.7 × 10^−0.8 ≈ 1.38. The cap equals
            // magnitude −5 at scale fine², 870 when fine is 1.
            return Mathf.Min(zero * Mathf.Pow(100f, -mag / 5f) * scale, zero * 100f * fine * fine) * stars;
        }

        /// <summary>One point of light: its way, its light, and its magnitude.
        /// <paramref name="craft"/> when it is a craft and not a body.</summary>
        private void Add(string name, Vector3 way, Vector3d there, double far, double radius, Color colour,
                         CelestialBody parent, CelestialBody sunBody, Vector3 up, double dip, float limb, float across, double year, bool craft, bool drawnByGame)
        {
            // below the horizon: gone, and faded across a narrow band at it
            float dim = 1f;
            // dip is negative when there is no body near, and then nothing is hidden by a horizon.
            if (dip >= 0d)
            {
                // rise is how far way points toward the near body's centre. Points past dip +
                // 0.004 are dropped, points under dip − 0.004 are whole, and the band between
                // fades linearly.
                double rise = -Vector3.Dot(way, up);
                if (rise > dip + 0.004) return;
                dim = Mathf.Clamp01((float)((dip + 0.004 - rise) / 0.008));
            }

            Vector3d sd = sunBody.position - there; double sun = sd.magnitude;
            // how much of its lit side faces the eye
            double cos = Vector3d.Dot(sd / sun, -(Vector3d)way);
            // lit is the angle at the object between the star and the eye.
            double lit = System.Math.Acos(System.Math.Max(-1d, System.Math.Min(1d, cos)));
            // 1 when fully lit (lit 0), about 0.318 at lit 90°, 0 at lit 180°.
            double phase = ((System.Math.PI - lit) * System.Math.Cos(lit) + System.Math.Sin(lit)) / System.Math.PI;
            if (phase < 1e-5) return;

            // how much of the sun reaches it past the bodies between them
            float disc = 1f;
            // A craft is checked against its main body and each parent above it. A body is checked
            // only against its own parent. The walk stops at the game's star or at a body that is
            // its own reference.
            for (CelestialBody c = craft ? parent : parent.referenceBody; c != null && c != sunBody && disc > 0f; c = (c.referenceBody == c ? null : c.referenceBody))
            {
                Vector3d td = c.position - there; double apart = td.magnitude;
                // An object inside a body's radius gets no sunlight.
                if (apart <= c.Radius) { disc = 0f; break; }
                // Inputs to Eclipse.Shared: the star's and the blocker's angular radii seen from
                // the object, and the angle between their directions.
                double subtends = System.Math.Asin(System.Math.Min(1d, sunBody.Radius / sun)),
                       blocks   = System.Math.Asin(System.Math.Min(1d, c.Radius / apart)),
                       moved    = System.Math.Acos(System.Math.Max(-1d, System.Math.Min(1d, Vector3d.Dot(td / apart, sd / sun))));
                disc *= 1f - Eclipse.Shared(subtends, blocks, moved);
                if (!craft) break;     // a body is only checked against its parent
            }
            if (disc <= 0.001f) return;
            // colour's luminance by the Rec. 709 weights; a black colour gives no point.
            float lum = 0.2126f * colour.r + 0.7152f * colour.g + 0.0722f * colour.b;
            if (lum <= 1e-5f) return;

            // its magnitude, against the sun's -26.74
            double flux   = 0.667 * lum * phase * (radius / far) * (radius / far) * (year / sun) * (year / sun) * disc;
            // A flux of 1e-10 gives −26.74 + 25 = −1.74. Anything fainter than magnitude 9 is
            // dropped.
            float mag  = (float)(-26.74 - 2.5 * System.Math.Log10(System.Math.Max(flux, 1e-40)));
            if (mag > 9f) return;

            float fa = FromMagnitude(mag);
            // a body wide enough to be seen as a disc: its light by area, blended in from a point's
            float byArea = 0.785f * across * across * (float)((1 + cos) * 0.5) * lum * 0.5f * disc;
            // across here is the angular size in screen rows passed by Work. Below 0.6 rows the
            // point's light is used, above 1.6 the disc-area light, and between them a smooth
            // blend.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1.6f, across));
            // The blend runs on logarithms, so halfway between 1 and 100 gives 10.
            float light = Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(fa, 1e-12f)), Mathf.Log(Mathf.Max(byArea, 1e-12f)), blend));
            // Dividing by luminance sets the colour's luminance to 1, leaving brightness to light.
            Color hue = colour / lum;      // hue and saturation only
            hue.a = 1f;
            // reddened by the air between it and the eye
            if (limb > 0f)
            {
                // Height above the horizon in degrees, never negative.
                float height = Mathf.Max(0f, Mathf.Asin(Mathf.Clamp(Vector3.Dot(way, up), -1f, 1f)) * Mathf.Rad2Deg);
                // Extra airmass per unit limb: about 0 overhead, 4.6 at 10°, and about 37 at the
                // horizon.
                float airmass = (1f / (Mathf.Sin(height * Mathf.Deg2Rad) + 0.50572f * Mathf.Pow(height + 6.07995f, -1.6364f)) - 1f) * limb;
                // At 10° with limb 1, red keeps 0.49 and blue 0.22, so low points turn red.
                hue.r *= Mathf.Pow(10f, -0.4f * 0.17f * airmass);
                hue.g *= Mathf.Pow(10f, -0.4f * 0.24f * airmass);
                hue.b *= Mathf.Pow(10f, -0.4f * 0.36f * airmass);
            }
            // faded out where the game already draws it big enough to see
            float shine = dim * (drawnByGame ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.6f, 3f, across)) : 1f);
            // A drawn object fades from 1.6 to 3 rows across, where the game's own disc takes
            // over.
            if (shine <= 0f || light * shine < 1e-6f) return;
            points.Add(new Point { Name = name, Way = way, Light = hue, Mag = mag, Flux = light, Across = across, Fade = shine, Craft = craft });
        }

        /// <summary>The display gamma's table, filled once.</summary>
        private static float[] MakeGamma()
        {
            // 1025 entries, so AsShown's i + 1 stays in range for inputs under 1.
            float[] g = new float[1024 + 1];
            for (int i = 0; i <= 1024; i++) g[i] = Mathf.Pow(i / 1024f, 1f / 2.2f);
            return g;
        }

        /// <summary>One quad on the steps' stack, that step's square of the picture tinted by its weight.</summary>
        private void Square(int at, Vector3 middle, Vector3 across, Vector3 up, int level, float weight,
                            float r, float g, float b)
        {
            // Corners go counter-clockwise from bottom-left; the triangles in Build depend on this
            // order.
            spots[at]     = middle - across - up;
            spots[at + 1] = middle + across - up;
            spots[at + 2] = middle + across + up;
            spots[at + 3] = middle - across + up;
            // The weight and colour go into the vertex colour, which the additive material
            // multiplies with the picture.
            Color32 tint = new Color32((byte)(Mathf.Clamp01(r * weight) * 255f + 0.5f), (byte)(Mathf.Clamp01(g * weight) * 255f + 0.5f),
                                      (byte)(Mathf.Clamp01(b * weight) * 255f + 0.5f), 255);
            tints[at] = tint; tints[at + 1] = tint; tints[at + 2] = tint; tints[at + 3] = tint;
            // Step 5 maps to column 1, row 1: the square from (0.25, 0.25) to (0.5, 0.5).
            float x = (level % 4) * Least, y = (level / 4) * Least, w = Least;     // the level's own square of the image
            places[at] = new Vector2(x, y); places[at + 1] = new Vector2(x + w, y);
            places[at + 2] = new Vector2(x + w, y + w); places[at + 3] = new Vector2(x, y + w);
        }

        /// <summary>The picture: a soft spot in each of sixteen squares, each twice as bright as the last.</summary>
        private static Texture2D Picture()
        {
            // No mipmaps, so bilinear filtering reads only the step's own square, and the clamped
            // spot edge stays dark.
            Texture2D img = new Texture2D(4 * Cell, 4 * Cell, TextureFormat.RGBA32, false);
            img.name = "Natural Light far lights"; img.wrapMode = TextureWrapMode.Clamp; img.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[img.width * img.height];
            // One pixel is 0.375 spot units, so a square spans −24 to 24 around its centre.
            float step = Half / (Cell * 0.5f);
            for (int level = 0; level < 16; level++)              // the level's square of the image
            {
                int ox = (level % 4) * Cell, oy = (level / 4) * Cell;
                // Squares 14 and 15 repeat step 13, which Work never passes.
                float a = Least * Mathf.Pow(2f, Mathf.Min(level, Levels - 1));
                for (int j = 0; j < Cell; j++)
                    for (int i = 0; i < Cell; i++)
                    {
                        float x = (i + 0.5f - Cell / 2f) * step, y = (j + 0.5f - Cell / 2f) * step;
                        float rr = Mathf.Sqrt(x * x + y * y);
                        // rim takes the spot to zero from 0.8 of Half to Half, so a square's edge
                        // meets its neighbours at black.
                        float rim = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f * Half, Half, rr));
                        // At step 0's centre, Spread ≈ 0.359 and a ≈ 0.09, about 85 after gamma.
                        // Brighter steps saturate further out, so their spots look wider.
                        byte v = (byte)(AsShown(Mathf.Clamp01(a * Spread(rr))) * rim * 255f + 0.5f);
                        // Rows start at the bottom, matching the texture coordinates set in
                        // Square.
                        px[(ox + i) + (oy + j) * 4 * Cell] = new Color32(v, v, v, 255);
                    }
            }
            img.SetPixels32(px);
            // The second argument drops the CPU copy once the picture is uploaded.
            img.Apply(false, true);
            return img;
        }

        // The display gamma, read from the table.
        private static float AsShown(float light)
        {
            if (light <= 0f) return 0f;
            if (light >= 1f) return 1f;
            // light 0.5 gives at 512 and gamma[512] ≈ 0.73.
            float at = light * 1024f; int i = (int)at;
            return gamma[i] + (gamma[i + 1] - gamma[i]) * (at - i);
        }

        // The spot's shape: a Gaussian core and a wide Moffat halo.
        private static float Spread(float r)
        {
            // Each term integrates to 1 over the plane, so the spot's total light is split 94 to 6
            // between core and wings.
            float a = r * r;
            return (1f - Halo) * Mathf.Exp(-a / (2f * Sigma * Sigma)) / (2f * Mathf.PI * Sigma * Sigma)
                 + Halo * (HaloFall - 1f) / (Mathf.PI * HaloWide * HaloWide) * Mathf.Pow(1f + a / (HaloWide * HaloWide), -HaloFall);
        }

        // The overlay's object, material and mesh, grown to hold the wanted number of points.
        private void Build(int wanted)
        {
            // Never shrinks: only a new object or more points than room rebuild anything.
            if (wanted <= room && shown != null) return;
            if (ink == null)
            {
                // The first shader found is used; with none, the component disables itself.
                Shader shader = Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
                if (shader == null)
                {
                    Kit.Log("Natural Light", "no shader to draw far lights with");
                    enabled = false;
                    return;
                }
                if (dots == null) dots = Picture();
                ink = new Material(shader) { mainTexture = dots };
                ink.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            if (shown == null)
            {
                shown = new GameObject("Natural Light far lights") { layer = face != null ? face.gameObject.layer : 18 };
                mesh = new Mesh { name = "Natural Light far lights" };
                mesh.MarkDynamic();
                shown.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = shown.AddComponent<MeshRenderer>();
                mr.sharedMaterial = ink;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            // Rounds up to a multiple of 8 within 8..Most: 13 wanted gives 16, 0 gives 8, and 50
            // gives 48.
            room = Mathf.Max(8, Mathf.Min(Most, (wanted + 7) / 8 * 8));
            spots  = new Vector3[room * Each];
            tints  = new Color32[room * Each];
            places = new Vector2[room * Each];
            // Fresh arrays are all zero, so no slot needs blanking until written.
            usedWas = 0;
            int[] order = new int[room * 12];
            for (int q = 0; q < room * 2; q++)
            {
                int v = q * 4, t = q * 6;
                // Each quad is two triangles, (0, 2, 1) and (0, 3, 2), over its four corners.
                order[t] = v; order[t + 1] = v + 2; order[t + 2] = v + 1;
                order[t + 3] = v; order[t + 4] = v + 3; order[t + 5] = v + 2;
            }
            mesh.Clear();
            // Vertices go in before triangles so every index points at an existing vertex.
            mesh.vertices = spots; mesh.colors32 = tints; mesh.uv = places;
            mesh.triangles = order;
        }

        // A craft's rough side area, remembered while its part count stays the same.
        private static double Area(Vessel v)
        {
            // The part count marks the cache entry; a loaded craft counts its parts, an unloaded
            // one its snapshots.
            int parts = v.loaded ? v.parts.Count : v.protoVessel != null ? v.protoVessel.protoPartSnapshots.Count : 0;
            Size known;
            if (sizes.TryGetValue(v.id, out known) && known.Parts == parts) return known.Area;
            double area = 0d;
            if (v.loaded)
            {
                foreach (Part p in v.parts)
                    area += Side(p, p.FindModuleImplementing<ModuleDeployableSolarPanel>() != null);
            }
            else if (v.protoVessel != null)
            {
                foreach (ProtoPartSnapshot s in v.protoVessel.protoPartSnapshots)
                {
                    bool panel = false;
                    foreach (ProtoPartModuleSnapshot m in s.modules)
                        if (m.moduleName == "ModuleDeployableSolarPanel") { panel = true; break; }
                    // Unloaded parts are sized from their prefab, or count as 1 without one.
                    area += s.partInfo != null && s.partInfo.partPrefab != null ? Side(s.partInfo.partPrefab, panel) : 1d;
                }
            }
            // Every craft counts between 0.5 and 2000 in area.
            area = System.Math.Max(0.5, System.Math.Min(2000d, area));
            // Past 4096 entries the whole cache is dropped and refilled as needed.
            if (sizes.Count > 4096) sizes.Clear();
            sizes[v.id] = new Size { Parts = parts, Area = area };
            return area;
        }

        // One part's side area from its attach nodes, with a little more for a solar panel.
        private static double Side(Part p, bool panel)
        {
            float wide = 0f, low = float.MaxValue, high = float.MinValue;
            if (p.attachNodes != null)
                foreach (AttachNode n in p.attachNodes)
                {
                    // A node size of 0 or less counts as 0.625 wide, others as 1.25 per size.
                    wide = Mathf.Max(wide, n.size <= 0 ? 0.625f : 1.25f * n.size);
                    low  = Mathf.Min(low, n.position.y);
                    high = Mathf.Max(high, n.position.y);
                }
            if (wide <= 0f) wide = 0.625f;
            // Nodes at y ±0.5 with size 1 give 1.25 wide and 1 tall, so an area of 1.25. A solar
            // panel adds 2.
            float tall = high > low ? Mathf.Max(high - low, wide * 0.5f) : wide;
            return wide * tall + (panel ? 2d : 0d);
        }

        /// <summary>
        /// A cached area and the part count it was measured with.
        /// </summary>
        private sealed class Size
        {
            public int Parts;
            public double Area;
        }

        /// <summary>
        /// Mag ranks points for the cut to Most; Work draws each from Way, Light, Flux and Fade.
        /// </summary>
        private struct Point
        {
            public string Name;
            public Vector3 Way;
            public Color Light;
            public float Mag;
            public float Flux;
            public float Across;
            public float Fade;
            public bool Craft;
        }
    }
}
