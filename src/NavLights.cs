/*
 * Puts navigation lamps on winged craft that are close to the camera and drives them every frame.
 * A search, run at most every two real seconds, drops tracked craft that are gone, packed, too far
 * away or have lost a lamp, and builds lamps for new nearby craft whose mesh corners show a wing
 * on each side of the centre of mass. LateUpdate then sets each lamp's brightness from an eased
 * night level, flash timers and viewing angle. Just before each named flight camera culls, Face
 * turns every shown card towards it and scales it to a fixed screen size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
    /// <summary>
    /// Nav lights and beacons for winged craft near the camera.
    ///
    /// A craft counts as winged if it has at least two fixed lifting surfaces (control
    /// surfaces do not count) with enough lift between them, and a clear span on both
    /// sides of the centre of mass. The lamps sit on the outermost mesh corners of the wings,
    /// on the tail and on the fuselage:
    ///   port red / starboard green / white tail, lit at night;
    ///   white strobe pairs on the wing tips, flashing while flying;
    ///   red beacon, flashing on the fuselage.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class NavLights : MonoBehaviour
    {
        /// <summary>
        /// One property block, shared by all lamps and refilled with the tint just before each
        /// SetPropertyBlock call in LateUpdate.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        // red for port, green for starboard, white for the tail
        private static readonly Color Red = new Color(1.00f, 0.06f, 0.03f);
        private static readonly Color Green = new Color(0.10f, 1.00f, 0.35f);
        private static readonly Color White = new Color(1.00f, 0.97f, 0.90f);
        private static readonly Color Strobe = new Color(0.85f, 0.92f, 1.00f);

        /// <summary>
        /// One glowing card, parented to the part it sits on, so it moves with that part and is
        /// destroyed with it.
        /// </summary>
        private sealed class Lamp
        {
            public Kind Kind;
            public Transform At;           // the card, on the wing, child of the part
            public Renderer Shows;         // the card — disabled is off
            public Light Flash;            // only for the strobe: actual lighting
            public Vector3 Facing;         // outward, in part space
        }

        /// <summary>
        /// A tracked vessel and the lamps built for it; a craft with any destroyed lamp is thrown
        /// away whole and rebuilt.
        /// </summary>
        private sealed class Craft
        {
            public Vessel V;
            public float Phase;            // random per craft, so they do not all blink together
            public readonly List<Lamp> Lamps = new List<Lamp>();
        }

        private enum Kind
        {
            Port,
            Starboard,
            Tail,
            Beacon,
            Strobe
        }

        private readonly List<Craft> crafts = new List<Craft>();
        /// <summary>
        /// Real time, in seconds since startup, at which the next search is due.
        /// </summary>
        private float lookAt;
        private float dark;                // 1 at night, 0 in daylight, eased over time

        private void Awake()
        {
            // Face runs before every camera culls, so cards are billboarded and sized for the
            // camera that draws them.
            Camera.onPreCull += Face;
        }

        private void OnDestroy()
        {
            // Unhooking from the static camera event stops it calling into a destroyed add-on; the
            // lamp objects are destroyed here too.
            Camera.onPreCull -= Face;
            foreach (Craft c in crafts) Drop(c);
            crafts.Clear();
            Report = "";
        }

        /// <summary>
        /// Destroys the card objects still alive; the strobe's light goes with them as their child.
        /// </summary>
        private static void Drop(Craft c)
        {
            foreach (Lamp l in c.Lamps)
                if (l.At != null) Object.Destroy(l.At.gameObject);
            c.Lamps.Clear();
        }

        /// <summary>Find winged craft near the camera and put lamps on their wings.</summary>
        private void Look(Vector3 eye)
        {
            // gone craft first, from the list AND from the parts, so nothing of ours lingers
            crafts.RemoveAll(c =>
            {
                // A lamp whose object is gone, for example because its part was destroyed, retires
                // the whole craft; if the vessel is still within Near, the loop below rebuilds it
                // in the same pass.
                bool gone = c.V == null || !c.V.loaded || c.V.packed
                            || (c.V.transform.position - eye).sqrMagnitude > GiveUp * GiveUp
                            || c.Lamps.Exists(l => l.At == null);
                if (gone) Drop(c);
                return gone;
            });

            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.packed || v.parts == null || v.parts.Count < 2) continue;
                // Craft already tracked are skipped; craft that Make rejected are not remembered,
                // so they are tested again on every search.
                if (crafts.Exists(c => c.V == v)) continue;
                if ((v.transform.position - eye).sqrMagnitude > Near * Near) continue;
                Craft made = Make(v);
                if (made != null) crafts.Add(made);
            }
        }

        /// <summary>
        /// Lamps are added within Near but only removed beyond GiveUp, so a craft hovering around 5
        /// km does not get rebuilt on every search.
        /// </summary>
        private const float Near = 5000f;     // craft within this distance get lamps
        private const float GiveUp = 6000f;   // and lose them beyond this one
        private const float Relook = 2f;      // seconds between searches

        /// <summary>
        /// Returns null for craft that fail the wing test; otherwise a craft with up to six lamps.
        /// </summary>
        private Craft Make(Vessel v)
        {
            Transform rt = v.ReferenceTransform != null ? v.ReferenceTransform : v.transform;
            // Every mesh corner is measured from the centre of mass along these three axes: x
            // across the span, y along up and z along aft.
            Vector3 up = rt.up, aft = -rt.forward, span = rt.right;
            Vector3 com = v.CoMD;

            Part starboardTipPart = null, portTipPart = null, tailPart = null, belly = null;
            Vector3 tipP = Vector3.zero, tipS = Vector3.zero, onTail = Vector3.zero, onBelly = Vector3.zero;
            float extreme = float.MinValue, least = float.MaxValue;   // along the span
            float rearmost = float.MaxValue, aftmost = float.MinValue;   // along up and aft, measured from the CoM
            int wings = 0; float liftSum = 0f;

            foreach (Part p in v.parts)
            {
                if (p == null) continue;
                ModuleLiftingSurface ml = p.FindModuleImplementing<ModuleLiftingSurface>();
                // Control surfaces are left out of both the wing count and the tip search, so a
                // tailplane made only of elevators does not count as a wing.
                bool fixedWing = ml != null && !(ml is ModuleControlSurface);
                if (fixedWing)
                {
                    wings++;
                    liftSum += ml.deflectionLiftCoeff;
                }

                // only meshes that are shown count
                foreach (MeshFilter m in p.FindModelComponents<MeshFilter>())
                {
                    Mesh mesh = m != null ? m.sharedMesh : null;
                    Renderer r = m != null ? m.GetComponent<Renderer>() : null;
                    if (mesh == null || r == null || !r.enabled) continue;

                    Bounds b = mesh.bounds;
                    // The eight corners of the mesh bounds, with bits 0, 1 and 2 of i picking
                    // minus or plus extent on x, y and z; for example, i = 5 is (+x, -y, +z).
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 w = m.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                        Vector3 rel = w - com;
                        float x = Vector3.Dot(rel, span), y = Vector3.Dot(rel, up), z = Vector3.Dot(rel, aft);

                        // Only fixed-wing corners can be tips: the greatest x is the starboard tip
                        // and the least x the port tip.
                        if (fixedWing && x > extreme) { extreme = x; tipS = w; starboardTipPart = p; }
                        if (fixedWing && x < least) { least = x; tipP = w; portTipPart = p; }
                        // Within 1.5 m of the centreline, the corner with the smallest up
                        // coordinate takes the tail lamp, which then faces -up.
                        if (Mathf.Abs(x) < 1.5f && y < rearmost) { rearmost = y; onTail = w; tailPart = p; }
                        // Within 1.5 m of the centreline and 4 m of the centre of mass along up,
                        // the corner furthest aft takes the beacon.
                        if (Mathf.Abs(x) < 1.5f && Mathf.Abs(y) < 4 && z > aftmost) { aftmost = z; onBelly = w; belly = p; }
                    }
                }
            }

            // not winged: too few wings, too little lift, or no span on either side
            if (wings < 2 || liftSum < 1.5f || starboardTipPart == null || portTipPart == null
                || extreme - least < 4f || extreme < 1f || least > -1f)
                return null;

            // Example: tips at x = +6 and x = -6 pass the test above (span 12, one past each side
            // of ±1 m); tips at +3 and +0.5 fail because the port side never crosses -1 m.
            Craft c = new Craft { V = v, Phase = Random.value };
            Add(c, Kind.Port, portTipPart, tipP, -span);
            Add(c, Kind.Starboard, starboardTipPart, tipS, span);
            // Strobes sit 15 cm outboard of the coloured tip lamps, on the same parts.
            Add(c, Kind.Strobe, portTipPart, tipP - span * 0.15f, -span);
            Add(c, Kind.Strobe, starboardTipPart, tipS + span * 0.15f, span);
            if (tailPart != null) Add(c, Kind.Tail, tailPart, onTail, -up);
            if (belly != null) Add(c, Kind.Beacon, belly, onBelly + aft * 0.15f, aft);
            return c;
        }

        private void Add(Craft c, Kind kind, Part on, Vector3 at, Vector3 facing)
        {
            // If either shared asset is missing, no lamp is added, and the craft can end up with
            // fewer lamps or none.
            Material glow = Floodlights.Glow();
            Mesh card = Floodlights.Card();
            if (glow == null || card == null) return;

            GameObject go = new GameObject("Natural Light " + kind + " light") { layer = 0 };
            // Keeping the world position and then setting it puts the card exactly at the chosen
            // corner, whatever the part's scale or rotation.
            go.transform.SetParent(on.transform, true);
            go.transform.position = at;
            go.AddComponent<MeshFilter>().sharedMesh = card;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = glow;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Cards start hidden; only LateUpdate turns them on.
            mr.enabled = false;

            Lamp l = new Lamp
            {
                Kind = kind,
                At = go.transform,
                Shows = mr,
                Facing = on.transform.InverseTransformDirection(facing)   // the part may be turned
            };

            if (kind == Kind.Strobe)
            {
                GameObject lo = new GameObject("Natural Light strobe's light");
                // With local coordinates kept, the light sits at the card's centre and follows it.
                lo.transform.SetParent(go.transform, false);
                l.Flash = lo.AddComponent<Light>();
                l.Flash.type = LightType.Point;
                l.Flash.renderMode = LightRenderMode.ForceVertex;
                l.Flash.cullingMask = Daylight.Lit;
                l.Flash.color = Strobe;
                l.Flash.range = 9f;
                l.Flash.intensity = 0f;
                l.Flash.shadows = LightShadows.None;
                l.Flash.enabled = false;
            }

            c.Lamps.Add(l);
        }

        /// <summary>
        /// The order matters: hide everything when off, search when due, ease the night level, then
        /// set each lamp from its kind, the flash timers and the viewing angle.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;

            // switched off, no camera, or in map view: everything dark
            if (!Daylight.On || Daylight.NavLights == null || !Daylight.NavLights || cam == null || MapView.MapIsEnabled)
            {
                // Lamps are only hidden here, not destroyed, so they come back as soon as lights
                // are switched on again.
                foreach (Craft c in crafts)
                    foreach (Lamp l in c.Lamps)
                    {
                        if (l.Shows != null) l.Shows.enabled = false;
                        if (l.Flash != null) l.Flash.enabled = false;
                    }
                return;
            }

            Vector3 eye = cam.transform.position;

            // Real time is used, so searches keep their two-second spacing whatever the time warp.
            if (Time.realtimeSinceStartup > lookAt) { lookAt = Time.realtimeSinceStartup + Relook; Look(eye); }

            // ease into the dark, capped at real seconds so pausing does not jump it
            float want = Mathf.InverseLerp(0.05f, -0.035f, Daylight.SunUp);
            // The frame step is capped at 0.1 s and the rate is 0.5 per second, so a full change
            // from day to night takes at least two seconds.
            dark = Mathf.MoveTowards(dark, want, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 0.5f);
            float now = Time.time;
            int shown = 0;

            foreach (Craft c in crafts)
            {
                if (c.V == null) continue;
                bool flying = c.V.situation == Vessel.Situations.FLYING || c.V.srfSpeed > 3;

                // strobes: two short flashes in every 1.2 s, only in flight
                float flick = 0f;
                if (flying)
                {
                    // phase runs from 0 to 1.2 s; the strobe is on below 0.05 s and between 0.2
                    // and 0.25 s, which gives two 50 ms flashes 0.2 s apart.
                    float phase = Mathf.Repeat(now / 1.2f + c.Phase, 1f) * 1.2f;
                    flick = phase < 0.05f || (phase > 0.2f && phase < 0.25f) ? 1f : 0f;
                }
                // beacon: bright for 0.16 s of every second, dim otherwise
                float beacon = Mathf.Repeat(now + c.Phase * 0.7f, 1f) < 0.16f ? 1f : 0.04f;

                foreach (Lamp l in c.Lamps)
                {
                    if (l.At == null || l.Shows == null) continue;

                    float level;
                    Color col;
                    switch (l.Kind)
                    {
                        case Kind.Port: level = dark * 2.2f; col = Red; break;
                        case Kind.Starboard: level = dark * 2.2f; col = Green; break;
                        case Kind.Tail: level = dark * 1.6f; col = White; break;
                        case Kind.Beacon: level = dark * beacon * 1.4f; col = Red; break;
                        // Strobes ignore the night level for on or off: while flick is 1 they show
                        // at 0.6 by day and up to 2.2 at full night.
                        default: level = flick * Mathf.Lerp(0.6f, 2.2f, dark); col = Strobe; break;
                    }

                    if (l.Kind != Kind.Strobe && l.Kind != Kind.Beacon)
                    {
                        Vector3 outward = l.At.parent != null ? l.At.parent.TransformDirection(l.Facing) : l.Facing;
                        // The stored part-space direction is turned back into world space so that
                        // it follows the part's current rotation.
                        float facing = Vector3.Dot(outward.normalized, (eye - l.At.position).normalized);
                        // side and tail lamps fade out when seen from behind
                        level *= Mathf.Clamp01((facing + 0.25f) / 0.4f);
                    }

                    // Example: fully lit when the eye is at least 0.15 along the outward direction
                    // (cosine), dark at -0.25 or below, and half lit at -0.05.
                    bool on = level > 0.01f;
                    if (l.Shows.enabled != on) l.Shows.enabled = on;
                    if (l.Flash != null)
                    {
                        // The strobe's light follows only the flash timer, and does not depend on
                        // whether the card is shown.
                        bool burst = flick > 0f;
                        if (l.Flash.enabled != burst) l.Flash.enabled = burst;
                        if (burst) l.Flash.intensity = Mathf.Lerp(0.8f, 2.4f, dark);
                    }
                    if (!on) continue;
                    shown++;

                    // Colour and level are halved and alpha is fixed at 0.5; for example, a port
                    // lamp at full night gives (1.1, 0.066, 0.033, 0.5).
                    block.SetColor("_TintColor", new Color(col.r * level * 0.5f, col.g * level * 0.5f, col.b * level * 0.5f, 0.5f));
                    l.Shows.SetPropertyBlock(block);
                }
            }

            // Emptied when no craft are tracked.
            Report = crafts.Count > 0
                ? crafts.Count + " winged craft with lights, " + shown + " lit"
                : "";
        }

        private void Face(Camera cam)
        {
            if (cam == null || crafts.Count == 0) return;
            string name = cam.name;
            // Only cameras with these two names billboard the cards.
            if (name != "Camera 00" && name != "Camera 01") return;

            Transform t = cam.transform;
            // World height covered by one pixel at one metre; for example, a 60° view 1080 pixels
            // high gives about 0.00107.
            float perPixel = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(cam.pixelHeight, 1);

            foreach (Craft c in crafts)
                foreach (Lamp l in c.Lamps)
                {
                    if (l.At == null || l.Shows == null || !l.Shows.enabled) continue;

                    float dist = (l.At.position - t.position).magnitude;
                    // Matching the camera's rotation makes the card face the screen squarely.
                    l.At.rotation = t.rotation;

                    // a fixed number of screen pixels, never below a minimum size; the strobe is larger
                    bool strobe = l.Kind == Kind.Strobe;
                    // Example: at 1000 m with the camera above, a side lamp is about 7.5 m wide (7
                    // pixels) and a strobe about 15 m; close up, they never shrink below 0.7 m and
                    // 1.6 m.
                    float want = Mathf.Max(strobe ? 1.6f : 0.7f, dist * perPixel * (strobe ? 14f : 7f));
                    // Dividing by the parent's world scale makes the card's world size equal want;
                    // the 1e-4 floor avoids dividing by zero.
                    Vector3 ls = l.At.parent != null ? l.At.parent.lossyScale : Vector3.one;
                    l.At.localScale = new Vector3(want / Mathf.Max(ls.x, 1e-4f),
                                                  want / Mathf.Max(ls.y, 1e-4f),
                                                  want / Mathf.Max(ls.z, 1e-4f));
                }
        }

        /// <summary>
        /// Status text for display elsewhere: the number of tracked craft and the number of lamps
        /// lit this frame.
        /// </summary>
        public static string Report = "";
    }
}
