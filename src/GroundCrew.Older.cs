/*
 * Update runs everything on the realtime clock: Find gathers the crew layer's renderers into
 * pieces, every 3 s while none are found and every 20 s after that, and Look renders the floor and
 * fills a grid of light levels, every 2.5 s at first or while it fails and every 90 s after that.
 * Each frame, every piece's brightness eases towards the grid value under its centre, lowered by
 * the shadow its rays find. The dimming scales each material slot's original _Color through a
 * per-slot property block, and Restore clears those blocks when the feature is switched off or the
 * component is destroyed. Sort decides which building renderers count as floor and which are
 * hidden while it is drawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight {
/// <summary>
/// KSP lights the people and trucks who stand around a rocket in the editor
/// as if they stood in the open. This dims each of them to the light baked
/// into the floor under it, and to the shadow of the main light where
/// something is in the way.
///
/// The floor's light is worked out by pointing a camera of its own straight
/// down at the floor: once as the game draws it, with what stands on the
/// floor hidden, and once with its paint alone. The one divided by the other,
/// smoothed and set against how the floor is lit as a rule, is how strongly
/// each spot of ground is lit. Outside the floor nothing is changed.
/// </summary>
[KSPAddon(KSPAddon.Startup.EditorAny, false)]
public sealed class GroundCrew : MonoBehaviour {
    /// <summary>
    /// At is the renderer whose bounds centre is sampled. Its and Was run in parallel, one original
    /// colour per material slot, with alpha -1 marking a slot left alone. Shown is the factor last
    /// applied, -1 when none was, and Shade is the share of rays blocked.
    /// </summary>
    sealed class Piece { public Renderer At; public readonly List<Renderer> Its = new List<Renderer>(); public readonly List<Color[]> Was = new List<Color[]>(); public float Now = 1f, Shown = -1f, Shade; }

    readonly List<Piece> pieces = new List<Piece>();
    /// <summary>
    /// Building renderers near the floor, hidden for both pictures.
    /// </summary>
    readonly List<Renderer> hidden = new List<Renderer>();
    /// <summary>
    /// Transparent ones, hidden only for the paint picture.
    /// </summary>
    readonly List<Renderer> pools = new List<Renderer>();
    readonly List<Renderer> floors = new List<Renderer>();
    /// <summary>
    /// The floors' own property blocks, index-matched to floors during Look, with null where a
    /// block was empty.
    /// </summary>
    readonly List<MaterialPropertyBlock> kept = new List<MaterialPropertyBlock>();
    int drawnRenderers;
    /// <summary>
    /// Shared scratch block; every use reads or fills it just before writing it out.
    /// </summary>
    static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    static readonly int colour = Shader.PropertyToID("_Color");
    static readonly int cutoff = Shader.PropertyToID("_Cutoff");
    const int CrewLayer = 16, BuildingLayer = 15, PartsLayer = 0;
    /// <summary>
    /// Cells along the longer side of the floor grid.
    /// </summary>
    const int Across = 192;
    /// <summary>
    /// Above is both the eye's height over the floor and how high a floor piece may reach; Least
    /// and Most bound the brightness factor.
    /// </summary>
    const float Above = 2.4f, Least = 0.32f, Most = 1.2f;

    public static string Report = "";

    /// <summary>
    /// Index of the next name in Plain to try.
    /// </summary>
    int plainTried;
    /// <summary>
    /// Floor is the height of the shadow receiver; dark is its _ShadowIntensity, 0.4 until one is
    /// found.
    /// </summary>
    float floor, dark = 0.4f;
    Light lamp;
    Camera eye;
    RenderTexture drawn, paint;
    Texture2D read;
    Shader plain;
    static readonly string[] Plain = { "Unlit/Transparent Cutout", "Sprite/Simple Texture (Unlit)", "Unlit/Texture", "KSP/Unlit" };
    static MaterialPropertyBlock Copy(Renderer of) { var copy = new MaterialPropertyBlock(); of.GetPropertyBlock(copy); return copy; }

    // The renderers that were dimmed are given back their own colour.
    void OnDestroy() { Restore(); if (eye != null) Destroy(eye.gameObject); if (drawn != null) drawn.Release(); if (paint != null) paint.Release(); if (read != null) Destroy(read); }
    /// <summary>
    /// Pieces never dimmed are skipped; each slot's block is set to null, not back to any block it
    /// held before.
    /// </summary>
    void Restore() {
        foreach (var p in pieces) {
            if (p.Shown < 0) continue;
            for (int i = 0; i < p.Its.Count; i++) if (p.Its[i] != null) for (int j = 0; j < p.Was[i].Length; j++) p.Its[i].SetPropertyBlock(null, j);
            p.Shown = -1;
        }
    }

    bool Wanted { get { return Daylight.Crew != null && (bool)Daylight.Crew && Daylight.On; } }
    string why = "not looked yet";

    void Update() {
        // Pieces are forgotten as well as restored, so they are found afresh when the feature
        // comes back on.
        if (!Wanted) { if (pieces.Count > 0) { Restore(); pieces.Clear(); } Report = ""; return; }
        float now = Time.realtimeSinceStartup;
        if (pieces.Count == 0 || now > findAt) { Find(); findAt = now + (pieces.Count == 0 ? 3f : 20f); }
        if (pieces.Count == 0) return;
        if (now > lookAt) {
            try { Look(); }
            catch (System.Exception e) { light = null; Report = "The floor could not be looked at (" + e.Message + ")."; }
            // A failing look, or one of the first three, is retried after 2.5 s; after that the
            // floor is looked at every 90 s.
            lookAt = now + (light == null || looks < 3 ? 2.5f : 90f);
            looks++;
        }
        Vector3 sun = lamp != null ? -lamp.transform.forward : Vector3.zero;
        turn = (turn + 1) % 3;
        // Fraction of the way to move this frame: at 60 fps it is 1 - e^-0.133, about 0.125.
        float eased = 1 - Mathf.Exp(-Time.unscaledDeltaTime * 8f);
        for (int i = 0; i < pieces.Count; i++) {
            Piece p = pieces[i];
            if (p.At == null) continue;
            Vector3 at = p.At.bounds.center;
            // Three short rays towards the light, fanned a little, say how
            // much of the thing stands in a shadow; a third of the pieces is
            // tested each frame.
            if (lamp != null && i % 3 == turn) {
                int blocked = 0;
                // Each ray starts 0.25 units towards the sun from the centre, offset sideways by
                // -0.12, 0 or 0.12, and is cast 160 units against the parts layer only.
                for (int k = 0; k < 3; k++) if (Physics.Raycast(at + Vector3.Cross(sun, Vector3.forward) * ((k - 1) * .12f) + sun * .25f, sun, 160, 1 << PartsLayer, QueryTriggerInteraction.Ignore)) blocked++;
                p.Shade = blocked / 3f;
            }
            // With dark 0.4, full shade takes half of the floor's light: a floor of 1 with two
            // rays of three blocked gives 1 - 0.5 × 2/3 = 0.67, and the result is clamped to 0.32
            // to 1.2.
            float want = Mathf.Clamp(Under(at) * (1 - (dark + .1f) * p.Shade), Least, Most);
            p.Now = Mathf.Lerp(p.Now, want, eased);
            // Slots are rewritten only when the factor has moved by 0.012 or more since it was
            // last shown.
            if (Mathf.Abs(p.Now - p.Shown) < 0.012f) continue;
            p.Shown = p.Now;
            for (int j = 0; j < p.Its.Count; j++) {
                var r = p.Its[j];
                if (r == null) continue;
                var was = p.Was[j];
                for (int m = 0; m < was.Length; m++) {
                    if (was[m].a < 0) continue;
                    // The slot's block is read first, so only _Color changes and its alpha stays
                    // as it was.
                    r.GetPropertyBlock(block, m);
                    block.SetColor(colour, new Color(was[m].r * p.Now, was[m].g * p.Now, was[m].b * p.Now, was[m].a));
                    r.SetPropertyBlock(block, m);
                }
            }
        }
    }

    int looks, turn;
    public GroundCrew() { }

    void Find() {
        var already = new HashSet<Renderer>();
        // Pieces whose centre renderer is gone are dropped, and renderers already held are skipped
        // so none joins two pieces.
        pieces.RemoveAll(p => p.At == null);
        foreach (var p in pieces) foreach (var r in p.Its) if (r != null) already.Add(r);
        var byTransform = new Dictionary<Transform, Piece>();
        foreach (var r in FindObjectsOfType<Renderer>()) {
            if (r.gameObject.layer != CrewLayer || already.Contains(r)) continue;
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
            var mats = r.sharedMaterials;
            var was = new Color[mats.Length];
            bool works = false;
            for (int i = 0; i < mats.Length; i++) {
                // Negative alphas are raised to 0 so that -1 stays an unambiguous marker.
                if (mats[i] != null && mats[i].HasProperty(colour)) { was[i] = mats[i].GetColor(colour); if (was[i].a < 0) was[i].a = 0; works = true; }
                else was[i] = new Color(1, 1, 1, -1);
            }
            if (!works) continue;
            var animator = r.GetComponentInParent<Animator>();
            var anim = animator == null ? r.GetComponentInParent<Animation>() : null;
            // Renderers under one Animator, or else under one Animation, share a piece; any other
            // renderer stands alone.
            var key = animator != null ? animator.transform : anim != null ? anim.transform : r.transform;
            Piece p;
            if (!byTransform.TryGetValue(key, out p)) byTransform[key] = p = new Piece { At = r };
            p.Its.Add(r); p.Was.Add(was);
            // The largest skinned renderer becomes the point the piece is sampled at.
            if (r is SkinnedMeshRenderer && r.bounds.size.sqrMagnitude > p.At.bounds.size.sqrMagnitude) p.At = r;
        }
        foreach (var p in byTransform.Values) {
            var bounds = p.At.bounds;
            foreach (var r in p.Its) bounds.Encapsulate(r.bounds);
            // A group is kept whole only if it has one renderer or fits within 5 by 5 across the
            // ground; otherwise each renderer becomes its own piece.
            if (p.Its.Count == 1 || (bounds.size.x < 5 && bounds.size.z < 5)) pieces.Add(p);
            else for (int i = 0; i < p.Its.Count; i++) pieces.Add(new Piece { At = p.Its[i], Its = { p.Its[i] }, Was = { p.Was[i] } });
        }
        drawnRenderers = 0;
        foreach (var p in pieces) drawnRenderers += p.Its.Count;
        if (lamp == null)
            foreach (var l in FindObjectsOfType<Light>())
                if (l.type == LightType.Directional && l.shadows != LightShadows.None && l.isActiveAndEnabled && (l.cullingMask & 1) != 0 && (l.cullingMask & (1 << CrewLayer)) != 0) { lamp = l; break; }
        foreach (var r in FindObjectsOfType<Renderer>()) {
            var m = r.sharedMaterial;
            // The first renderer whose shader name contains "Shadow Receiver" sets the floor
            // height and the shadow darkness.
            if (m == null || m.shader == null || !m.shader.name.Contains("Shadow Receiver")) continue;
            if (m.HasProperty("_ShadowIntensity")) dark = Mathf.Clamp01(m.GetFloat("_ShadowIntensity"));
            floor = r.bounds.center.y;
            break;
        }
        Report = pieces.Count > 0
            ? "The ground crew and their trucks (" + pieces.Count + " of them, in " + drawnRenderers + " pieces) take the light of the floor they are on"
              + (lamp != null ? ", and the rocket's shadow." : ".")
            : "";
    }

    // ----- the light KSP baked into the floor ------------------------------

    float[] light;
    int wide, deep;
    /// <summary>
    /// World x and z of the floor, with the Rect's y standing for world z.
    /// </summary>
    Rect ground;
    float lookAt, findAt;

    // The floor is what has a baked light and reaches no higher than a little
    // above the floor; what stands on it is hidden while it is looked at.
    void Sort() {
        hidden.Clear(); pools.Clear(); floors.Clear();
        var all = FindObjectsOfType<Renderer>(); bool any = false; Bounds box = new Bounds();
        foreach (var r in all) {
            // Only enabled building-layer renderers with a lightmap index from 0 up to 0xFFFD
            // count as floor.
            if (r.gameObject.layer != BuildingLayer || !r.enabled || r.lightmapIndex < 0 || r.lightmapIndex >= 0xFFFE) continue;
            if (r.bounds.min.y > floor + Above) continue;
            floors.Add(r); if (!any) { box = r.bounds; any = true; } else box.Encapsulate(r.bounds);
        }
        // A box under 2 or over 600 units on either side leaves no floor, and Look then reports
        // none.
        if (!any || box.size.x > 600 || box.size.z > 600 || box.size.x < 2 || box.size.z < 2) { floors.Clear(); return; }
        ground = Rect.MinMaxRect(box.min.x - 1, box.min.z - 1, box.max.x + 1, box.max.z + 1);
        // The box runs from 1.5 below the floor to 2.4 above it, the same depth the eye's clip
        // planes cover.
        var low = new Bounds(new Vector3(ground.center.x, floor + 1.2f - 0.75f, ground.center.y), new Vector3(ground.width, 3.9f, ground.height));
        foreach (var r in all) {
            if (r.gameObject.layer != BuildingLayer || !r.enabled || r.sharedMaterial == null || floors.Contains(r)) continue;
            if (!r.bounds.Intersects(low)) continue;
            // Queues above 2450, Unity's alpha-test queue, are treated as pools of light.
            if (r.sharedMaterial.renderQueue > 2450) pools.Add(r); else hidden.Add(r);
        }
    }

    void Look() {
        while (plain == null && plainTried < Plain.Length) plain = Shader.Find(Plain[plainTried++]);
        if (plain == null) { light = null; why = "no shader here draws a thing's paint alone"; return; }

        if (floors.Count == 0 || floors.Exists(r => r == null)) Sort();
        if (floors.Count == 0) { light = null; why = "nothing here has its light painted on"; return; }

        // The longer side gets 192 cells and the shorter one at least 8: a 100 by 50 floor gives
        // 192 by 96.
        int across = ground.width >= ground.height ? Across : Mathf.Max(8, Mathf.RoundToInt(Across * ground.width / ground.height));
        int down = ground.height > ground.width ? Across : Mathf.Max(8, Mathf.RoundToInt(Across * ground.height / ground.width));
        if (drawn == null || drawn.width != across || drawn.height != down) {
            if (drawn != null) { drawn.Release(); paint.Release(); Destroy(read); }
            drawn = new RenderTexture(across, down, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "Natural Light floor, drawn" };
            paint = new RenderTexture(across, down, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "Natural Light floor, paint" };
            read = new Texture2D(across, down, TextureFormat.RGBA32, false, true);
        }
        // The eye is disabled, so it renders only when Look calls it.
        if (eye == null) {
            var go = new GameObject("Natural Light floor eye"); go.transform.SetParent(transform, false);
            eye = go.AddComponent<Camera>();
            eye.enabled = false;
            eye.orthographic = true; eye.allowHDR = false; eye.allowMSAA = false; eye.useOcclusionCulling = false;
            eye.clearFlags = CameraClearFlags.SolidColor; eye.backgroundColor = new Color(0, 0, 0, 0);
            eye.cullingMask = 1 << BuildingLayer;
            eye.renderingPath = RenderingPath.Forward;
        }
        eye.transform.position = new Vector3(ground.center.x, floor + Above, ground.center.y);
        // Looking straight down with world +z as up makes the picture's rows follow world z, as
        // Under expects.
        eye.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        eye.orthographicSize = ground.height * 0.5f;
        eye.aspect = ground.width / ground.height;
        eye.nearClipPlane = 0.02f;
        eye.farClipPlane = 3.9f;

        // What stands on the floor is hidden for the length of the looking;
        // the pools of light are hidden only for the picture of the paint.
        var seen = new List<Renderer>();
        // The finally block puts back the hidden renderers and the floor blocks even if a render
        // throws.
        try {
            foreach (var r in hidden) if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; seen.Add(r); }
            eye.targetTexture = drawn;
            eye.Render();
            foreach (var r in pools) if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; seen.Add(r); }
            foreach (var r in floors) {
                // Each floor's own block is saved before white colour and a cutoff of 0 are
                // written, so the paint picture shows its texture untinted and uncut.
                r.GetPropertyBlock(block); kept.Add(block.isEmpty ? null : Copy(r));
                block.SetColor(colour, Color.white); block.SetFloat(cutoff, 0); r.SetPropertyBlock(block);
            }
            eye.targetTexture = paint;
            eye.RenderWithShader(plain, "");
        } finally {
            for (int i = 0; i < floors.Count; i++) {
                if (floors[i] == null) continue;
                floors[i].SetPropertyBlock(i < kept.Count ? kept[i] : null);
            }
            kept.Clear();
            foreach (var r in seen) if (r != null) r.forceRenderingOff = false;
            eye.targetTexture = null;
        }

        var lit = Grab(drawn);
        var painted = Grab(paint);
        wide = across; deep = down;
        light = new float[across * down];
        var levels = new List<float>();
        for (int i = 0; i < light.Length; i++) {
            // Paint darker than 0.03 is marked -1 as unknown rather than divided by.
            float was = (painted[i].r * 0.3f + painted[i].g * 0.59f + painted[i].b * 0.11f) / 255f;
            if (was < 0.03f) { light[i] = -1; continue; }
            // Light is drawn over painted: a drawn 0.4 on paint of 0.8 gives 0.5.
            light[i] = (lit[i].r * 0.3f + lit[i].g * 0.59f + lit[i].b * 0.11f) / 255f / was;
            levels.Add(light[i]);
        }
        // With fewer than 40 usable cells and names left, lookAt is set to 0 so the next shader is
        // tried on the next frame.
        if (levels.Count < 40 && plainTried < Plain.Length) {
            // This shader may simply not draw here: the next one is tried.
            plain = null; light = null; why = "looking for a shader that draws the paint"; lookAt = 0; return;
        }
        if (levels.Count < 40) {
            int drawnIn = 0, paintedIn = 0;
            for (int i = 0; i < light.Length; i++) { if (lit[i].r + lit[i].g + lit[i].b > 6) drawnIn++; if (painted[i].r + painted[i].g + painted[i].b > 6) paintedIn++; }
            light = null;
            // Once every shader has been tried, the counts of drawn and painted cells go into the
            // reason instead.
            why = "only " + levels.Count + " spots of floor seen in " + across + " x " + down + " over " + ground + " from " + eye.transform.position.ToString("F1")
                  + " (drawn in " + drawnIn + ", painted in " + paintedIn + ", with " + plain.name + ")";
            return;
        }

        why = "";
        // Set against the 70th percentile of what was seen, then smoothed
        // over five spots each way.
        levels.Sort();
        // With 100 levels the scale is the 71st smallest, index 70, and it is never below 0.001.
        float scale = Mathf.Max(levels[(int)(levels.Count * 0.70f)], 0.001f);
        var sums = new float[across * down];
        var counts = new int[across * down];
        // A 5 by 5 box filter in two passes: rows first, keeping sums and counts, then columns, so
        // unknown cells add nothing.
        for (int row = 0; row < down; row++)
            for (int col = 0; col < across; col++) {
                float sum = 0; int n = 0;
                for (int x = Mathf.Max(0, col - 2); x <= Mathf.Min(across - 1, col + 2); x++) {
                    float cell = light[x + row * across];
                    if (cell >= 0) { sum += cell; n++; }
                }
                sums[col + row * across] = sum;
                counts[col + row * across] = n;
            }
        var smoothed = new float[across * down];
        for (int row = 0; row < down; row++)
            for (int col = 0; col < across; col++) {
                float sum = 0; int n = 0;
                for (int y = Mathf.Max(0, row - 2); y <= Mathf.Min(down - 1, row + 2); y++) { sum += sums[col + y * across]; n += counts[col + y * across]; }
                // A cell with no known neighbours becomes 1, and every other one is divided by the
                // scale and clamped to 0 to 2.
                smoothed[col + row * across] = n > 0 ? Mathf.Clamp(sum / n / scale, 0, 2) : 1;
            }
        light = smoothed;
    }

    Color32[] Grab(RenderTexture from) {
        // The active target is put back after reading.
        var was = RenderTexture.active;
        RenderTexture.active = from;
        read.ReadPixels(new Rect(0, 0, from.width, from.height), 0, 0, false);
        RenderTexture.active = was;
        return read.GetPixels32();
    }

    float Under(Vector3 at) {
        // Outside the floor, or with no grid, the factor is 1 and the piece is not dimmed.
        if (light == null || at.x < ground.xMin || at.x > ground.xMax || at.z < ground.yMin || at.z > ground.yMax) return 1;
        // The 0.5 shift places samples on cell centres: fc 3.7 gives columns 3 and 4 with a weight
        // of 0.7 on column 4.
        float fc = (at.x - ground.xMin) / ground.width * wide - 0.5f, fr = (at.z - ground.yMin) / ground.height * deep - 0.5f;
        int c = Mathf.Clamp(Mathf.FloorToInt(fc), 0, wide - 1), r = Mathf.Clamp(Mathf.FloorToInt(fr), 0, deep - 1);
        int c2 = Mathf.Min(c + 1, wide - 1), r2 = Mathf.Min(r + 1, deep - 1);
        float tc = Mathf.Clamp01(fc - c), tr = Mathf.Clamp01(fr - r);
        return Mathf.Lerp(Mathf.Lerp(light[c + r * wide], light[c2 + r * wide], tc), Mathf.Lerp(light[c + r2 * wide], light[c2 + r2 * wide], tc), tr);
    }
}
}
