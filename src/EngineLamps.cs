/*
 * Puts up to three flame lights on the burning engines near the active vessel, with side and
 * ground glows for the strongest two. Every LateUpdate merges burning engines into thrust-weighted
 * groups, ranks them and drives a fixed pool of point lights from them. The engine list is rebuilt
 * only twice a second, and the stock exhaust lights on those engines are silenced at the same
 * time. shown carries each slot's smoothed strength between frames, so lights rise and fade
 * gradually. The static Flames and Report expose this frame's result to other code. When an
 * EngineLight assembly is loaded, no lamps are made and nothing is silenced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class EngineLamps : MonoBehaviour
    {
        /// <summary>
        /// Most is the number of flame slots, Full is how many of the first slots also get side and
        /// ground glows, and Along is the number of lamps in each of those rings.
        /// </summary>
        private const int Most = 3;
        private const int Full = 2;
        private const int Along = 3;
        private const int Round = 3;
        private readonly Light[] lamps = new Light[Most];
        /// <summary>
        /// Slot i owns indices i*Along*2 onward: the first Along are side glows and the next Along
        /// are ground glows, so slot 1's ground lamp 2 is index 6+3+2 = 11.
        /// </summary>
        private readonly Light[] soft = new Light[Full * 2 * Along];
        /// <summary>
        /// Smoothed intensity per slot, kept between frames so a slot eases toward its target
        /// instead of jumping.
        /// </summary>
        private readonly float[] shown = new float[Most];
        /// <summary>
        /// Realtime at which the engine list is next rebuilt.
        /// </summary>
        private float nextLook;
        /// <summary>
        /// Rebuilt only every half second, so entries can be destroyed in between; every use checks
        /// for null.
        /// </summary>
        private readonly List<ModuleEngines> engines = new List<ModuleEngines>();
        private readonly List<Group> groups = new List<Group>();
        private sealed class Group
        {
            public Vector3 At, Along;
            public float Power;
            public Color Tint;
            public float Side; // how far starboard of the ship's centre, for an orderly left-to-right layout
            /// <summary>
            /// The part's "model" child, which the lamps are parented to so they move with the
            /// part; Find gives null if there is none, and Hang then leaves the lamp where it is.
            /// </summary>
            public Transform Ride;
        }
        public struct Flame
        {
            public Vector3 At;
            public Color Light;
            public float Reach;
        }
        // this frame's flames, rebuilt every frame
        public static readonly List<Flame> Flames = new List<Flame>();
        /// <summary>
        /// Human-readable summary of the lit flames, empty when none are lit.
        /// </summary>
        public static string Report = "";
        /// <summary>
        /// Predicate for RemoveWhere; Unity's == null also holds for destroyed parts.
        /// </summary>
        private static bool Lost(Part p) { return p == null; }
        /// <summary>
        /// Each silenced stock light mapped to its original culling mask, so it can be restored.
        /// </summary>
        private readonly Dictionary<Light, int> muted = new Dictionary<Light, int>();
        private readonly List<Light> inPart = new List<Light>();
        private readonly List<Light> gone = new List<Light>();
        /// <summary>
        /// Parts whose children were already scanned, so each part is searched once until
        /// Mute(false) clears it.
        /// </summary>
        private readonly HashSet<Part> searched = new HashSet<Part>();
        private bool others;
        /// <summary>
        /// Reparents only when the parent differs, which avoids a SetParent every frame; world
        /// position is kept.
        /// </summary>
        private static void Hang(Light lamp, Transform on)
        {
            if (lamp != null && on != null && lamp.transform.parent != on) lamp.transform.SetParent(on, true);
        }
        private void Awake()
        {
            Daylight.Setup();
            // Case-insensitive match on the loaded assembly names.
            foreach (var a in AssemblyLoader.loadedAssemblies)
                if (a.name != null && a.name.Equals("EngineLight", System.StringComparison.OrdinalIgnoreCase)) others = true;
            if (others) Keystone.Kit.Log("Natural Light", "engine light is left to the Engine Lighting mod, which is installed");
        }
        private void Start()
        {
            if (others) return;
            // Only slot 0 is pixel-lit; the rest are vertex-lit, and every lamp starts disabled.
            for (int i = 0; i < Most; i++)
            {
                lamps[i] = Lamp("Natural Light engine flame " + i, i == 0);
                lamps[i].enabled = false;
            }
            // Names follow the soft layout: the first Along per pair are side lamps, and the rest
            // are ground lamps numbered from 0.
            for (int pair = 0; pair < Full; pair++)
                for (int side = 0; side < Along * 2; side++)
                    (soft[pair * Along * 2 + side] = Lamp("Natural Light engine flame " + pair +
                        (side < Along ? " side " + side : " off the ground " + (side - Along)), false)).enabled = false;
        }
        private void OnDestroy()
        {
            // Restores the stock lights' masks before the lamps go.
            Mute(false);
            foreach (var lamp in lamps) if (lamp != null) Destroy(lamp.gameObject);
            foreach (var lamp in soft) if (lamp != null) Destroy(lamp.gameObject);
            Flames.Clear();
            Report = "";
        }
        /// <summary>
        /// The first matching propellant wins, in the order solid, xenon, mono, air, then liquid
        /// without oxidizer. Liquid with oxidizer falls to the default tint with bright 1, and an
        /// engine that uses both air and liquid counts as air. bright later scales the thrust.
        /// </summary>
        private static Color TintOf(ModuleEngines engine, out float bright)
        {
            bool solid = false, xenon = false, mono = false, oxidizer = false, air = false, liquid = false;
            foreach (var p in engine.propellants)
                switch (p.name)
                {
                    case "SolidFuel": solid = true; break;
                    case "XenonGas": xenon = true; break;
                    case "MonoPropellant": mono = true; break;
                    case "Oxidizer": oxidizer = true; break;
                    case "IntakeAir": air = true; break;
                    case "LiquidFuel": liquid = true; break;
                }
            bright = 1f;
            if (solid) { bright = 1.25f; return new Color(1f, 0.84f, 0.58f); }
            if (xenon) { bright = 0.50f; return new Color(0.45f, 0.80f, 1.00f); }
            if (mono)  { bright = 0.60f; return new Color(1.00f, 0.92f, 0.78f); }
            if (air){ bright = 0.45f; return new Color(1.00f, 0.62f, 0.32f); }
            if (liquid && !oxidizer) { bright = 0.70f; return new Color(1.00f, 0.50f, 0.25f); }
            return new Color(1f, 0.70f, 0.40f);
        }
        /// <summary>
        /// Multiplying by the ratio of new to old strength each frame keeps the intensity
        /// proportional to shown while it fades; a ratio of zero or less turns the lamp off.
        /// </summary>
        private static void Fade(Light lamp, float left)
        {
            if (lamp == null || !lamp.enabled) return;
            if (left <= 0f) { lamp.enabled = false; return; }
            lamp.intensity *= left;
        }
        /// <summary>
        /// Shadowless point light limited to Daylight.Lit layers.
        /// </summary>
        private Light Lamp(string name, bool costly)
        {
            var go = new GameObject(name);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            l.renderMode = costly ? LightRenderMode.ForcePixel : LightRenderMode.ForceVertex;
            l.cullingMask = Daylight.Lit;
            return l;
        }
        /// <summary>
        /// Mute(false) restores every saved mask and clears searched so a later call rescans.
        /// Mute(true) first drops destroyed lights and parts, then scans each newly seen engine
        /// part, including inactive children, for lights named fx_exhaustLight*. It saves each mask
        /// and sets it to 0, so the light draws on nothing.
        /// </summary>
        private void Mute(bool on)
        {
            if (!on) { foreach (var kv in muted) if (kv.Key != null) kv.Key.cullingMask = kv.Value; muted.Clear(); searched.Clear(); return; }
            // Collected first because the dictionary cannot change while it is being enumerated.
            foreach (var kv in muted) if (kv.Key == null) gone.Add(kv.Key);
            foreach (var l in gone) muted.Remove(l);
            gone.Clear();
            searched.RemoveWhere(Lost);
            foreach (var engine in engines)
            {
                if (engine == null || engine.part == null || !searched.Add(engine.part)) continue;
                engine.part.GetComponentsInChildren(true, inPart);
                foreach (var l in inPart)
                    if (l != null && !muted.ContainsKey(l) && l.name.StartsWith("fx_exhaustLight", System.StringComparison.Ordinal))
                    { muted[l] = l.cullingMask; l.cullingMask = 0; }
            }
            // Emptied so the list holds no references to part lights.
            inPart.Clear();
        }
        private void LateUpdate()
        {
            // Daylight.Engines is nullable, so it must be non-null and true.
            bool mine = !others && Daylight.On && Daylight.Engines != null && Daylight.Engines && Daylight.FlightReady && FlightGlobals.ActiveVessel != null && !MapView.MapIsEnabled;
            // silencing the stock lights does not need the lamps themselves, just drawing the vessel
            bool silence = !others && Daylight.On && Daylight.Engines != null && Daylight.Engines;
            // Restored as soon as silencing is switched off; muting itself happens only when the
            // list is rebuilt.
            if (!silence && muted.Count > 0) Mute(false);
            // Left empty when lamps are not wanted, so every slot below fades out.
            groups.Clear();
            if (mine)
            {
                var vessel = FlightGlobals.ActiveVessel;
                // the engines can only be near the camera, so listing them is a search run a few times
                // a second rather than every frame
                if (Time.realtimeSinceStartup > nextLook)
                {
                    nextLook = Time.realtimeSinceStartup + 0.5f;
                    engines.Clear();
                    var origin = vessel.transform.position;
                    foreach (var v in FlightGlobals.VesselsLoaded)
                    {
                        // Vessels farther than 1500 m from the active one are skipped, compared
                        // squared.
                        if (v == null || !v.loaded || (v.transform.position - origin).sqrMagnitude > 1500f * 1500f) continue;
                        foreach (var part in v.parts)
                        {
                            if (part == null) continue;
                            foreach (var engine in part.FindModulesImplementing<ModuleEngines>()) engines.Add(engine);
                        }
                    }
                    // Newly listed engines are silenced only here, so a new exhaust light can show
                    // for up to half a second.
                    if (silence) Mute(true);
                }

                var root = vessel.transform;
                foreach (var engine in engines)
                {
                    // Only ignited, non-flamed-out engines with at least 0.5 thrust and some
                    // thrust transforms count.
                    if (engine == null || engine.part == null || !engine.EngineIgnited || engine.flameout || engine.finalThrust < 0.5f
                        || engine.thrustTransforms == null || engine.thrustTransforms.Count == 0) continue;
                    Vector3 at = Vector3.zero, along = Vector3.zero;
                    int nozzles = 0;
                    foreach (var t in engine.thrustTransforms)
                    {
                        if (t == null) continue;
                        at += t.position; along += t.forward; nozzles++;
                    }
                    if (nozzles == 0) continue;
                    // Nozzles at x = -1 and x = 1 give a flame centred at x = 0; the forward
                    // vectors are summed, then normalized.
                    at /= nozzles; along = along.normalized;
                    Color tint = TintOf(engine, out float bright);
                    // Weighted power, for example 200 thrust on solid fuel gives 250.
                    float power = engine.finalThrust * bright;
                    // within six metres two engines are one flame
                    Group group = null;
                    // Joins the first group whose current centre is within 6 m (36 is 6 squared);
                    // centres move as engines merge in.
                    foreach (var g in groups)
                    {
                        if ((g.At - at).sqrMagnitude < 36f)
                        { group = g; break; }
                    }
                    if (group == null)
                        groups.Add(new Group { At = at, Along = along, Power = power, Tint = tint,
                            Side = Vector3.Dot(at - root.position, root.right) + 0.37f * Vector3.Dot(at - root.position, root.forward),
                            Ride = engine.part.transform.Find("model") });
                    else
                    {
                        // Thrust-weighted merge: a group of 300 meeting an engine of 100 gives w =
                        // 0.25, so centre, axis and tint move a quarter of the way.
                        float w = power / (group.Power + power);
                        group.At = Vector3.Lerp(group.At, at, w);
                        group.Along = Vector3.Slerp(group.Along, along, w);
                        group.Tint = Color.Lerp(group.Tint, tint, w);
                        group.Power += power;
                    }
                }
                // Groups whose powers differ by more than 8% of the larger sort strongest first;
                // closer ones sort by Side, from lowest to highest.
                groups.Sort((a, b) => Mathf.Abs(a.Power - b.Power) > 0.08f * Mathf.Max(a.Power, b.Power) ? b.Power.CompareTo(a.Power) : a.Side.CompareTo(b.Side));
                // three points at most: the remainder rides on the nearest of them
                for (int extra = groups.Count - 1; extra >= Most; extra--)
                {
                    var keep = groups[0];
                    for (int i = 1; i < Most; i++)
                        if ((groups[i].At - groups[extra].At).sqrMagnitude < (keep.At - groups[extra].At).sqrMagnitude) keep = groups[i];
                    keep.Power += groups[extra].Power;
                    groups.RemoveAt(extra);
                }
            }
            // Uses the user's engine-light level, or 1 when unset. With more sun the level dims to
            // as low as 0.4: SunUp 0 gives 0.85, and SunUp 0.1875 or more gives 0.4.
            float level = Daylight.EngineLight != null ? (float)Daylight.EngineLight : 1f;
            level *= Mathf.Lerp(1f, 0.4f, Mathf.Clamp01(Daylight.SunUp * 4f + 0.25f));
            float now = Time.time;
            // Two noise octaves make a flicker of roughly 0.9 to 1.16.
            float glow = 0.9f + 0.2f * Mathf.PerlinNoise(now * 19f, 0.37f) + 0.06f * Mathf.PerlinNoise(now * 57f, 3.1f);
            Vector3 up = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody.transform.up : Vector3.up;
            string lit = "";
            Flames.Clear();
            for (int i = 0; i < Most; i++)
            {
                var g = i < groups.Count ? groups[i] : null;
                // Power 400 gives 0.5 + 20/22 ≈ 1.41 before level; the 3 cap is reached at about
                // 6050.
                float want = g != null ? Mathf.Clamp(0.5f + Mathf.Sqrt(g.Power) / 22f, 0.5f, 3f) * level : 0f;
                float before = shown[i];
                // slow rise: the settling is sold to the eye alongside the plume growing out of the nozzle
                shown[i] = Mathf.MoveTowards(shown[i], want, Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 6f * Mathf.Max(want, shown[i], 0.5f));
                if (shown[i] <= 0.01f || g == null)
                {
                    // With no group and some light left, the lamps follow shown down by ratio; in
                    // every other case here k is 0 and they switch off.
                    float k = g == null && shown[i] > 0.01f && before > 0.0001f ? shown[i] / before : 0f;
                    Fade(lamps[i], k);
                    // Side and ground lamps exist only for the first Full slots.
                    if (i < Full) for (int s = 0; s < Along * 2; s++) Fade(soft[i * Along * 2 + s], k);
                    continue;
                }
                if (lamps[i] == null) lamps[i] = Lamp("Natural Light engine flame " + i, i == 0);
                // the bells also engulf the throat of the flame, so the hot point moves out to where the flow has turned streamwise
                float bell = Mathf.Clamp(1.5f + 0.55f * Mathf.Sqrt(g.Power), 3f, 40f);
                float reach = Mathf.Clamp(30f + 9f * Mathf.Sqrt(g.Power), 40f, 600f);
                float dist = float.PositiveInfinity;
                Vector3 spot = Vector3.zero, sloped = -g.Along;
                // The ray starts half a metre behind the flame, so dist is measured from At. A
                // miss leaves dist infinite, spot at zero and the normal facing back up the axis.
                if (Physics.Raycast(g.At - g.Along * 0.5f, g.Along, out var hit, reach + 0.5f, 1 << 15))
                { dist = Mathf.Max(0f, hit.distance - 0.5f); spot = hit.point; sloped = hit.normal; }
                var lamp = lamps[i];
                lamp.enabled = true;
                Hang(lamp, g.Ride);
                // Pushed out 0.8 + 0.12 * bell metres (2.3 m at power 400), but kept at least 0.4
                // m short of the ground and never nearer than 0.15 m.
                lamp.transform.position = g.At + g.Along * Mathf.Min(0.8f + 0.12f * bell, Mathf.Max(0.15f, dist - 0.4f));
                lamp.color = g.Tint;
                lamp.range = reach;
                lamp.intensity = shown[i] * glow;
                // Colour is converted to linear and premultiplied by the lamp's intensity.
                Flames.Add(new Flame { At = lamp.transform.position, Light = g.Tint.linear * (shown[i] * glow), Reach = reach });
                lit += (lit.Length > 0 ? ", " : "") + Mathf.RoundToInt(g.Power) + " kN reaching " + Mathf.RoundToInt(reach) + " m" + (dist < reach ? ", the ground " + dist.ToString("F0") + " m under it" : "");
                if (i >= Full) continue;
                int o = i * Along * 2;
                // Ground glow fades from 1 at the nozzle to 0 at over. At power 400, over is 37,
                // and ground 10 m away gives (27/37)^1.5 ≈ 0.62; an infinite dist gives 0.
                float over = Mathf.Min(2.2f * bell + 12f, reach);
                float nearby = dist < over ? Mathf.Pow(1f - dist / over, 1.5f) : 0f;
                // Builds two axes in the ground plane from the body's up vector; on flat ground up
                // lies along the normal, so world right is used instead.
                var slope = Vector3.ProjectOnPlane(up, sloped);
                if (slope.sqrMagnitude < 0.0001f) slope = Vector3.ProjectOnPlane(Vector3.right, sloped);
                slope.Normalize();
                var beside = Vector3.Cross(sloped, slope);
                // Ring radius grows with ground distance and flame size, clamped to 3.5 to 28 m.
                float ring = Mathf.Clamp(0.45f * dist + 0.3f * bell, 3.5f, 28f);
                // The ground glow is shifted 30% toward a fixed warm orange.
                var groundTint = Color.Lerp(g.Tint, new Color(1f, 0.6f, 0.34f), 0.3f);
                for (int j = 0; j < Along; j++)
                {
                    var groundLamp = soft[o + Along + j];
                    if (nearby <= 0.003f)
                    { if (groundLamp != null && groundLamp.enabled) groundLamp.enabled = false;continue; }
                    if (groundLamp == null) groundLamp = soft[o + Along + j] = Lamp("Natural Light engine flame " + i + " off the ground " + j, false);
                    groundLamp.enabled = true;
                    // Lamps sit at 40, 160 and 280 degrees, lifted 0.7 m off the surface and
                    // placed in world space each frame without parenting.
                    float off = (j * 120f + 40f) * Mathf.Deg2Rad;
                    groundLamp.transform.position = spot + (slope * Mathf.Cos(off) + beside * Mathf.Sin(off)) * ring + sloped * 0.7f;
                    groundLamp.color = groundTint;
                    groundLamp.range = Mathf.Clamp(0.5f * reach, 22f, 100f);
                    // Each lamp's noise offset comes from its index, so the three flicker apart.
                    groundLamp.intensity = shown[i] * 0.34f * nearby * (0.8f + 0.4f * Mathf.PerlinNoise(now * 6.5f, 1.9f + 5.1f * (o + j)));
                }
                // Same basis trick around the flame axis for the side ring.
                var forw = Vector3.ProjectOnPlane(up, g.Along);
                if (forw.sqrMagnitude < 0.0001f) forw = Vector3.ProjectOnPlane(Vector3.right, g.Along);
                forw.Normalize();
                var side = Vector3.Cross(g.Along, forw);
                // Ring radius 1 to 5 m, growing with bell size.
                float sideRing = Mathf.Clamp(0.6f + 0.1f * bell, 1f, 5f);
                for (int j = 0; j < Along; j++)
                {
                    var sideLamp = soft[o + j];
                    if (sideLamp == null) sideLamp = soft[o + j] = Lamp("Natural Light engine flame " + i + " side " + j, false);
                    sideLamp.enabled = true;
                    Hang(sideLamp, g.Ride);
                    float off = (j * 120f + 15f) * Mathf.Deg2Rad;
                    // Set along the axis at 0.35 * bell, kept 0.5 m short of the ground but at
                    // least 0.3 m out, with the ring at 15, 135 and 255 degrees. These lamps
                    // switch off only through the fade branch above.
                    sideLamp.transform.position = g.At + g.Along * Mathf.Min(0.35f * bell, Mathf.Max(0.3f, dist - 0.5f)) + (forw * Mathf.Cos(off) + side * Mathf.Sin(off)) * sideRing;
                    sideLamp.color = g.Tint;
                    sideLamp.range = reach;
                    sideLamp.intensity = shown[i] * 0.3f * (0.86f + 0.28f * Mathf.PerlinNoise(now * 13f, 7.7f + 3.3f * (o + j)));
                }
            }
            // Empty when no slot is lit this frame.
            Report = lit.Length > 0 ? "Engine light: " + lit + "." : "";
        }
    }
}
