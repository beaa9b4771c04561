/*
 * Dims the animated renderers on the crew layer by a factor that Update eases toward each frame:
 * the floor light sampled under each piece times a term for the sun being hidden by the parts.
 * Find groups crew renderers into pieces by the Animator or Animation above them and records each
 * material slot's original _Color. It also picks the shadow-casting directional light and the
 * shadow receiver's height and darkness. Look draws the building from above twice with a hidden
 * orthographic camera, once lit and once in a plain shader, and divides the two into a smoothed
 * grid that Under samples. Colours go through per-slot property blocks, and Restore clears those
 * blocks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
    // The crew under the rocket, and the ground crew's trucks.
    //
    // The game draws them without the baked light of the building they stand in. Here each one is
    // dimmed by the baked light of the floor under it, measured by drawing the floor once with its
    // lightmap and once in plain paint, and by the rocket's shadow between it and the sun.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class GroundCrew : MonoBehaviour
    {
        // How dark a thing fully in the rocket's shadow is laid; taken from the game's shadow
        // receiver where there is one.
        private float Dark = 0.4f;

        /// <summary>
        /// One block is reused for every read and write; each use first fetches the renderer's own
        /// block into it, so nothing carries over from the previous renderer.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private static readonly int colour = Shader.PropertyToID("_Color");
        private static readonly int cutoff = Shader.PropertyToID("_Cutoff");
        /// <summary>
        /// Look tries these in order until Shader.Find returns one; plainTried keeps the position,
        /// so a shader that shows too little floor can be passed over for the next.
        /// </summary>
        private static readonly string[] Plain = new string[]
        {
            "Unlit/Transparent Cutout",
            "Sprite/Simple Texture (Unlit)", "Unlit/Texture", "KSP/Unlit"
        };
        /// <summary>
        /// Empty means nothing is dimmed, and Update then calls Find every three seconds instead of
        /// every twenty.
        /// </summary>
        private readonly List<Piece> pieces = new List<Piece>();
        /// <summary>
        /// Building renderers near the floor that are switched off for both floor drawings.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// Building renderers in queues above 2450; they stay in the lit drawing and are switched
        /// off only for the plain one.
        /// </summary>
        private readonly List<Renderer> pools = new List<Renderer>();
        /// <summary>
        /// The lightmapped building renderers no higher than Above over the floor; the grid covers
        /// their joint bounds.
        /// </summary>
        private readonly List<Renderer> floors = new List<Renderer>();
        /// <summary>
        /// Each floor's own block, or null where it had none, in the same order as floors, so the
        /// finally block in Look can give each one back.
        /// </summary>
        private readonly List<MaterialPropertyBlock> kept = new List<MaterialPropertyBlock>();

        private Light lamp;
        /// <summary>
        /// Centre height of the shadow receiver; it stays 0 until one is found, and both the eye
        /// and Sort's height test are placed from it.
        /// </summary>
        private float floor;
        /// <summary>
        /// Renderer count over all pieces, used only in Report.
        /// </summary>
        private int drawnRenderers;
        private int plainTried;
        private Camera eye;
        /// <summary>
        /// The lit drawing; paint holds the plain one, and read is the CPU copy both are read back
        /// through.
        /// </summary>
        private RenderTexture drawn;
        private RenderTexture paint;
        private Texture2D read;
        private Shader plain;

        // The light of the floor: over the ground, the factor a thing standing there is dimmed by.
        private float[] light;
        /// <summary>
        /// Grid columns along world x; deep is rows along world z, and cell (x, z) sits at index x
        /// + z × wide.
        /// </summary>
        private int wide;
        private int deep;
        /// <summary>
        /// World extent of the grid; its y stands for world z.
        /// </summary>
        private Rect ground;
        private float lookAt;
        private float findAt;
        /// <summary>
        /// Which third of the pieces gets raycasts this frame.
        /// </summary>
        private int turn;
        /// <summary>
        /// Counts calls to Look; the first four come 2.5 s apart.
        /// </summary>
        private int looks;

        /// <summary>What the ground crew are being given, or empty.</summary>
        public static string Report = "";

        private string why = "not looked yet";

        private const int CrewLayer = 16;
        private const int BuildingLayer = 15;
        private const int PartsLayer = 0;
        private const int Across = 192;
        private const float Above = 2.4f;

        /// <summary>
        /// Dimming runs only while this holds; once it stops, Update gives back every colour a
        /// single time.
        /// </summary>
        private bool Wanted { get { return Daylight.Crew != null && Daylight.Crew && Daylight.On; } }

        private void Update()
        {
            if (!Wanted)
            {
                // Restore has to come before Clear, since the renderers holding blocks are
                // reachable only through the pieces.
                if (pieces.Count > 0) { Restore(); pieces.Clear(); }
                Report = ""; return;
            }
            // Real time, so the schedule does not change with the game's time scale.
            float seen = Time.realtimeSinceStartup;
            if (pieces.Count == 0 || seen > findAt)
            {
                Find();

                // More often until one is found.
                findAt = seen + (pieces.Count == 0 ? 3f : 20f);
            }
            if (pieces.Count == 0) { return; }

            // A few times at first, then rarely.
            if (seen > lookAt)
            {
                // A failure leaves light null, so Under returns 1 and nothing is dimmed by the
                // floor until a later look works.
                try { Look(); }
                catch (Exception gone) { light = null; Report = "The floor could not be looked at (" + gone.Message + ")."; }
                // With looks 0, 1, 2 and 3 the waits are 2.5, 2.5, 2.5 and 90 s, so looks happen
                // at 0, 2.5, 5 and 7.5 s and then every 90 s; a null map keeps retrying every 2.5
                // s.
                lookAt = seen + (light == null || looks < 3 ? 2.5f : 90f);
                looks++;
            }

            // Each frame a third of the pieces are asked whether the sun is hidden from them.
            Vector3 sun = lamp != null ? -lamp.transform.forward : Vector3.zero;
            // Piece at is raycast when at % 3 equals turn, so each piece's Shade is refreshed
            // every third frame.
            turn = (turn + 1) % 3;
            // Smoothing that does not depend on frame rate: at 60 fps dt ≈ 0.0167 and ease ≈ 1 −
            // e^−0.133 ≈ 0.125, so Now moves an eighth of the gap per frame and the gap shrinks to
            // e^−8 of itself in one second.
            float ease = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f);

            for (int at = 0; at < pieces.Count; at++)
            {
                Piece one = pieces[at];
                if (one.At == null) { continue; }
                // Sampled at the centre of At, which Find makes the largest skinned renderer of
                // the piece.
                Vector3 place = one.At.bounds.center;
                if (lamp != null && at % 3 == turn)
                {
                    // Three rays toward the sun, a little apart, against the parts.
                    int blocked = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        // Sideways offsets of −0.12, 0 and +0.12 m, at right angles to both the
                        // sun direction and world forward.
                        Vector3 side = Vector3.Cross(sun, Vector3.forward) * ((i - 1) * 0.12f);
                        // Each ray starts a quarter metre toward the sun, reaches 160 m, hits only
                        // the parts layer and ignores triggers.
                        if (Physics.Raycast(place + side + sun * 0.25f, sun, 160f, 1 << PartsLayer, QueryTriggerInteraction.Ignore)) { blocked++; }
                    }
                    // 0, 1/3, 2/3 or 1 of the rays blocked.
                    one.Shade = blocked / 3f;
                }
                // Example: floor light 0.9, Dark 0.4 and two rays blocked give 0.9 × (1 − 0.5 ×
                // 0.667) = 0.6; full shadow would give 0.45, and any result is held between 0.32
                // and 1.2.
                float now = Mathf.Clamp(Under(place) * (1f - (Dark + 0.1f) * one.Shade), Least, Most);
                one.Now = Mathf.Lerp(one.Now, now, ease);
                // Changes under 0.012 are not written; Shown starts at −1, so the first pass
                // always writes.
                if (Mathf.Abs(one.Now - one.Shown) < 0.012f) { continue; }
                one.Shown = one.Now;
                for (int i = 0; i < one.Its.Count; i++)
                {
                    Renderer it = one.Its[i];
                    if (it == null) { continue; }
                    Color[] was = one.Was[i];
                    for (int s = 0; s < was.Length; s++)
                    {
                        // A negative alpha marks a slot with no _Color; Find raises real negative
                        // alphas to 0 so the mark cannot be confused with a colour.
                        if (was[s].a < 0f) { continue; }
                        // The slot's block is fetched first so that whatever else is already set
                        // on it is kept.
                        it.GetPropertyBlock(block, s);
                        block.SetColor(colour, new Color(was[s].r * one.Now, was[s].g * one.Now, was[s].b * one.Now, was[s].a));
                        it.SetPropertyBlock(block, s);
                    }
                }
            }
        }

        // The least and the most a thing's colour is multiplied by.
        private const float Least = 0.32f;
        private const float Most = 1.2f;

        /// <summary>How much of the light of the floor they stand on is there here;
        /// 1 where no floor has been worked out.</summary>
        private float Under(Vector3 at)
        {
            if (light == null || at.x < ground.xMin || at.x > ground.xMax || at.z < ground.yMin || at.z > ground.yMax) { return 1f; }
            // Cell centres lie half a cell in: a point a quarter of the way across a 192-wide grid
            // gives x = 48 − 0.5 = 47.5, blending cells 47 and 48 equally.
            float x = (at.x - ground.xMin) / ground.width * wide - 0.5f, z = (at.z - ground.yMin) / ground.height * deep - 0.5f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, wide - 1), z0 = Mathf.Clamp(Mathf.FloorToInt(z), 0, deep - 1);
            // At the last row or column the second cell is the first, so indices stay inside the
            // grid.
            int x1 = Mathf.Min(x0 + 1, wide - 1), z1 = Mathf.Min(z0 + 1, deep - 1);
            float fx = Mathf.Clamp01(x - x0), fz = Mathf.Clamp01(z - z0);

            // Between four.
            return Mathf.Lerp(
                Mathf.Lerp(light[x0 + z0 * wide], light[x1 + z0 * wide], fx),
                Mathf.Lerp(light[x0 + z1 * wide], light[x1 + z1 * wide], fx), fz);
        }

        /// <summary>
        /// One dimmed thing: At is the renderer whose centre is sampled, Its the renderers coloured
        /// together, and Was each one's original colour per material slot, kept parallel to Its.
        /// </summary>
        private sealed class Piece
        {
            public Renderer At;
            public readonly List<Renderer> Its = new List<Renderer>();
            public readonly List<Color[]> Was = new List<Color[]>();
            /// <summary>
            /// Now is the eased factor, Shown the last factor written or −1 when nothing is
            /// written, Shade the fraction of rays blocked.
            /// </summary>
            public float Now = 1f, Shown = -1f, Shade;
        }

        /// <summary>Puts everything back, as it was found.</summary>
        private void Restore()
        {
            foreach (Piece one in pieces)
            {
                // Pieces never written, or already put back, are left alone.
                if (one.Shown < 0f) { continue; }
                for (int i = 0; i < one.Its.Count; i++)
                {
                    // A null block removes the slot's block, so the shared material's own colour
                    // shows again.
                    if (one.Its[i] != null) { for (int s = 0; s < one.Was[i].Length; s++) { one.Its[i].SetPropertyBlock(null, s); } }
                }
                one.Shown = -1f;
            }
        }

        private void OnDestroy()
        {
            Restore();
            if (eye != null) { UnityEngine.Object.Destroy(eye.gameObject); }
            if (drawn != null) { drawn.Release(); }
            if (paint != null) { paint.Release(); }
            if (read != null) { UnityEngine.Object.Destroy(read); }
        }

        /// <summary>
        /// Look keeps these copies in kept and hands them back to the floors after the plain
        /// drawing.
        /// </summary>
        private static MaterialPropertyBlock Copy(Renderer of)
        {
            MaterialPropertyBlock made = new MaterialPropertyBlock();
            of.GetPropertyBlock(made);
            return made;
        }

        /// <summary>
        /// Keeps the pieces whose sampled renderer still exists, adds only crew renderers not yet
        /// in a piece, then finds the lamp and the shadow receiver and sets Report.
        /// </summary>
        private void Find()
        {
            HashSet<Renderer> already = new HashSet<Renderer>();
            // Unity's == null is true for destroyed objects, so pieces whose sampled renderer is
            // gone are dropped here.
            pieces.RemoveAll(p => p.At == null);
            foreach (Piece one in pieces) { foreach (Renderer it in one.Its) { if (it != null) { already.Add(it); } } }

            // What goes together as one piece is decided by what animates it.
            Dictionary<Transform, Piece> body = new Dictionary<Transform, Piece>();
            foreach (Renderer it in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (it.gameObject.layer != CrewLayer || already.Contains(it)) { continue; }
                if (!(it is SkinnedMeshRenderer || it is MeshRenderer)) { continue; }
                Material[] got = it.sharedMaterials;
                Color[] keep = new Color[got.Length];
                bool any = false;
                for (int i = 0; i < got.Length; i++)
                {
                    // Negative alphas are raised to 0 so that −1 stays free to mark slots without
                    // a colour.
                    if (got[i] != null && got[i].HasProperty(colour)) { keep[i] = got[i].GetColor(colour); if (keep[i].a < 0f) { keep[i].a = 0f; } any = true; }
                    else { keep[i] = new Color(1f, 1f, 1f, -1f); }
                }
                if (!any) { continue; }  // nothing here has a colour to dim
                Animator animator = it.GetComponentInParent<Animator>();
                Animation animation = animator == null ? it.GetComponentInParent<Animation>() : null;
                // Renderers under the same nearest Animator, or else the same nearest Animation,
                // make one piece; a renderer with neither is a piece of its own.
                Transform whose = animator != null ? animator.transform : animation != null ? animation.transform : it.transform;
                if (!body.TryGetValue(whose, out Piece which)) { body[whose] = which = new Piece { At = it }; }
                which.Its.Add(it); which.Was.Add(keep);
                // The piece is sampled at its largest skinned renderer by bounds size, or at its
                // first renderer until one is met.
                if (it is SkinnedMeshRenderer && it.bounds.size.sqrMagnitude > which.At.bounds.size.sqrMagnitude) { which.At = it; }
            }

            foreach (Piece one in body.Values)
            {
                Bounds whole = one.At.bounds;
                foreach (Renderer it in one.Its) { whole.Encapsulate(it.bounds); }

                // A piece of several renderers that spreads five metres or more is split into one
                // piece for each renderer.
                if (one.Its.Count > 1 && (whole.size.x >= 5f || whole.size.z >= 5f))
                {
                    // A piece 6 m across in x, such as a truck with its driver, becomes one piece
                    // per renderer, each sampled at its own centre.
                    for (int at = 0; at < one.Its.Count; at++)
                    {
                        Piece of = new Piece { At = one.Its[at] };
                        of.Its.Add(one.Its[at]);
                        of.Was.Add(one.Was[at]);
                        pieces.Add(of);
                    }
                    continue;
                }
                pieces.Add(one);
            }
            drawnRenderers = 0;
            foreach (Piece one in pieces) { drawnRenderers += one.Its.Count; }
            // The light is searched for only while none is held, and once found it is kept.
            if (lamp == null)
            {
                // The directional light that casts shadows on both the parts and the crew.
                foreach (Light one in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    if (one.type != LightType.Directional || one.shadows == LightShadows.None || !one.isActiveAndEnabled) { continue; }
                    if ((one.cullingMask & (1 << PartsLayer)) == 0 || (one.cullingMask & (1 << CrewLayer)) == 0) { continue; }
                    lamp = one; break;
                }
            }
            foreach (Renderer one in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                Material painted = one.sharedMaterial;
                // The first renderer whose shader name contains "Shadow Receiver" sets the shadow
                // darkness and the floor height; with none, Dark stays 0.4 and floor keeps its
                // value.
                if (painted == null || painted.shader == null || !painted.shader.name.Contains("Shadow Receiver")) { continue; }
                if (painted.HasProperty("_ShadowIntensity")) { Dark = Mathf.Clamp01(painted.GetFloat("_ShadowIntensity")); }
                floor = one.bounds.center.y; break;
            }
            Report = pieces.Count > 0 ? "The ground crew and their trucks (" + pieces.Count + " of them, in " + drawnRenderers + " pieces) take the light of the floor they are on" + (lamp != null ? ", and the rocket's shadow." : ".") : "";
        }

        /// <summary>Sorts the building into the lightmapped floors, the things over them that are
        /// drawn in the glass queue, and the rest that is hidden while the floor is looked at.</summary>
        private void Sort()
        {
            hidden.Clear(); pools.Clear(); floors.Clear();
            Renderer[] all = UnityEngine.Object.FindObjectsOfType<Renderer>();
            bool found = false;
            Bounds spread = default(Bounds);
            foreach (Renderer one in all)
            {
                // Only renderers on the building layer that are enabled and lightmapped count as
                // floor.
                if (one.gameObject.layer != BuildingLayer || !one.enabled || one.lightmapIndex < 0 || one.lightmapIndex >= 65534) { continue; }
                // Anything whose bottom is more than 2.4 m over the floor height is not floor.
                if (one.bounds.min.y > floor + Above) { continue; }
                floors.Add(one);
                if (!found) { spread = one.bounds; found = true; }
                else { spread.Encapsulate(one.bounds); }
            }
            // Ground under 2 m or over 600 m either way is refused; floors is left empty, which
            // Look reports as nothing with its light painted on.
            if (!found || spread.size.x > 600f || spread.size.z > 600f || spread.size.x < 2f || spread.size.z < 2f) { floors.Clear(); return; }
            // One metre of margin on every side.
            ground = Rect.MinMaxRect(spread.min.x - 1f, spread.min.z - 1f, spread.max.x + 1f, spread.max.z + 1f);
            // The box the eye sees: centred at floor + 0.45 and 3.9 m tall, it spans floor − 1.5
            // to floor + 2.4, matching the eye's height and far plane.
            Bounds looked = new Bounds(new Vector3(ground.center.x, floor + 1.2f - 0.75f, ground.center.y), new Vector3(ground.width, Height, ground.height));
            foreach (Renderer one in all)
            {
                if (one.gameObject.layer != BuildingLayer || !one.enabled || one.sharedMaterial == null || floors.Contains(one)) { continue; }
                if (!one.bounds.Intersects(looked)) { continue; }
                // Queues above 2450 stay in the lit drawing and are switched off only for the
                // plain one; everything else is switched off for both.
                if (one.sharedMaterial.renderQueue > 2450) { pools.Add(one); }
                else { hidden.Add(one); }
            }
        }

        // How far the eye sees down from where it is put over the floor.
        private const float Height = 3.9f;

        /// <summary>The floor's light: the floor drawn with its lightmap, over the floor drawn in
        /// plain paint, each spot as much as the brighter part of the floor.</summary>
        private void Look()
        {
            // Goes on through Plain from where it stopped; a shader once found is kept until a
            // look sees too little floor with it.
            while (plain == null && plainTried < Plain.Length) { plain = Shader.Find(Plain[plainTried++]); }
            if (plain == null) { light = null; why = "no shader here draws a thing's paint alone"; return; }
            // Sort runs on the first look and again whenever a floor renderer has been destroyed.
            if (floors.Count == 0 || floors.Exists(r => r == null)) { Sort(); }
            if (floors.Count == 0) { light = null; why = "nothing here has its light painted on"; return; }

            // The longer side gets 192 cells and the shorter side gets a proportional count of at
            // least 8, so ground 40 by 20 m gives 192 by 96.
            int across = ground.width >= ground.height ? Across : Mathf.Max(8, Mathf.RoundToInt(Across * ground.width / ground.height));
            int high = ground.height > ground.width ? Across : Mathf.Max(8, Mathf.RoundToInt(Across * ground.height / ground.width));
            // The three textures are remade together, only when the grid size changes.
            if (drawn == null || drawn.width != across || drawn.height != high)
            {
                if (drawn != null) { drawn.Release(); paint.Release(); UnityEngine.Object.Destroy(read); }
                // Both targets have the same size and format, so the two drawings compare cell for
                // cell.
                drawn = new RenderTexture(across, high, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "Natural Light floor, drawn" };
                paint = new RenderTexture(across, high, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "Natural Light floor, paint" };
                read = new Texture2D(across, high, TextureFormat.RGBA32, false, true);
            }
            if (eye == null)
            {
                GameObject holder = new GameObject("Natural Light floor eye");
                holder.transform.SetParent(transform, false);
                eye = holder.AddComponent<Camera>();
                // Disabled, so it draws only when Render is called; orthographic, so every cell
                // covers the same ground.
                eye.enabled = false; eye.orthographic = true; eye.allowHDR = false; eye.allowMSAA = false; eye.useOcclusionCulling = false;
                eye.clearFlags = CameraClearFlags.SolidColor; eye.backgroundColor = new Color(0, 0, 0, 0);
                // Only the building layer is drawn, so neither crew nor parts reach the map.
                eye.cullingMask = 1 << BuildingLayer; eye.renderingPath = RenderingPath.Forward;
            }
            eye.transform.position = new Vector3(ground.center.x, floor + Above, ground.center.y);
            // Looking straight down with world forward as up, so image right is world +x and image
            // up is world +z, matching the layout Under reads.
            eye.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            // Half the height and the width-to-height aspect make the view exactly the ground
            // rectangle.
            eye.orthographicSize = ground.height / 2f; eye.aspect = ground.width / ground.height;
            eye.nearClipPlane = 0.02f; eye.farClipPlane = Height;

            // Only renderers switched off here are switched back on; any already off stay off.
            List<Renderer> vanished = new List<Renderer>();
            try
            {
                // The floor with its light, with what stands on it hidden; then the floor alone in
                // plain white paint.
                foreach (Renderer one in hidden) { if (one == null || one.forceRenderingOff) { continue; } one.forceRenderingOff = true; vanished.Add(one); }
                // The lit drawing, without what stands on the floor.
                eye.targetTexture = drawn; eye.Render();
                // The higher-queue renderers are switched off for the plain drawing as well.
                foreach (Renderer one in pools) { if (one == null || one.forceRenderingOff) { continue; } one.forceRenderingOff = true; vanished.Add(one); }
                foreach (Renderer one in floors)
                {
                    // Each floor's block is saved at the same index as the floor, so the finally
                    // block can match them.
                    one.GetPropertyBlock(block); kept.Add(block.isEmpty ? null : Copy(one));
                    // White paint, and a cutoff of 0 for shaders that alpha-test against _Cutoff.
                    block.SetColor(colour, Color.white); block.SetFloat(cutoff, 0); one.SetPropertyBlock(block);
                }
                // An empty replacement tag draws every visible renderer with the plain shader.
                eye.targetTexture = paint; eye.RenderWithShader(plain, "");
            }
            finally
            {
                // Runs even if a drawing throws, so blocks and visibility are always given back;
                // floors past the end of kept get no block.
                for (int at = 0; at < floors.Count; at++) { if (floors[at] != null) { floors[at].SetPropertyBlock(at < kept.Count ? kept[at] : null); } }
                kept.Clear();
                foreach (Renderer one in vanished) { if (one != null) { one.forceRenderingOff = false; } }
                eye.targetTexture = null;
            }
            Color32[] lit = Grab(drawn), painted = Grab(paint);
            wide = across; deep = high; light = new float[across * high];
            List<float> seen = new List<float>();
            for (int at = 0; at < light.Length; at++)
            {
                // Luminance from 0.3, 0.59 and 0.11 weights, scaled to 0 to 1.
                float on = (painted[at].r * 0.3f + painted[at].g * 0.59f + painted[at].b * 0.11f) / 255f;    // how much paint there is
                // Cells with almost no paint are marked −1 and left out of every later average.
                if (on < 0.03f) { light[at] = -1f; continue; }     // no floor here
                // Example: paint 0.8 and lit 0.4 give 0.5.
                light[at] = (lit[at].r * 0.3f + lit[at].g * 0.59f + lit[at].b * 0.11f) / 255f / on;   // the floor's light over its paint
                seen.Add(light[at]);
            }
            // With too few floor cells and shaders left to try, the current one is dropped and
            // lookAt = 0 makes the next frame look again.
            if (seen.Count < 40 && plainTried < Plain.Length) { plain = null; light = null; why = "looking for a shader that draws the paint"; lookAt = 0f; return; }
            if (seen.Count < 40)
            {
                // How much of each buffer had anything in it, to tell what went wrong.
                int drawnIn = 0, paintedIn = 0;
                // Counts the cells with any colour in each drawing, for the message in why.
                for (int at = 0; at < light.Length; at++) { if (lit[at].r + lit[at].g + lit[at].b > 6) { drawnIn++; } if (painted[at].r + painted[at].g + painted[at].b > 6) { paintedIn++; } }
                light = null;
                why = "only " + seen.Count + " spots of floor seen in " + across + " x " + high + " over " + ground + " from " + eye.transform.position.ToString("F1") + " (drawn in " + drawnIn + ", painted in " + paintedIn + ", with " + plain.name + ")";
                return;
            }
            why = "";
            seen.Sort();
            // The reference brightness is the 70th-percentile value: with 1000 floor cells, the
            // value at sorted index 700; the 0.001 floor keeps the later division finite.
            float top = Mathf.Max(seen[(int)(seen.Count * 0.7f)], 0.001f);

            // Averaged over five spots each way, leaving out the spots with no floor, and taken
            // against the brighter part of the floor.
            float[] sums = new float[light.Length];
            int[] counts = new int[light.Length];
            for (int z = 0; z < high; z++)
            {
                for (int x = 0; x < across; x++)
                {
                    // Horizontal pass over columns x − 2 to x + 2, skipping no-floor cells.
                    float sum = 0; int got = 0;
                    for (int i = Mathf.Max(0, x - 2); i <= Mathf.Min(across - 1, x + 2); i++)
                    {
                        float cell = light[i + z * across];
                        if (cell < 0) { continue; }
                        sum += cell; got++;
                    }
                    // Sums and counts are kept apart so the vertical pass can average over real
                    // floor cells only.
                    sums[x + z * across] = sum; counts[x + z * across] = got;
                }
            }
            float[] smoothed = new float[across * high];
            for (int z = 0; z < high; z++)
            {
                for (int x = 0; x < across; x++)
                {
                    float sum = 0; int n = 0;
                    // Together with the first pass this averages the floor cells in a 5 × 5
                    // window, cut short at the grid's edges.
                    for (int i = Mathf.Max(0, z - 2); i <= Mathf.Min(high - 1, z + 2); i++)
                    {
                        sum += sums[x + i * across];
                        n += counts[x + i * across];
                    }
                    // Example: a window averaging 0.35 with top 0.5 gives 0.7; a window with no
                    // floor at all gives 1.
                    smoothed[x + z * across] = n > 0 ? Mathf.Clamp(sum / n / top, 0, 2f) : 1f;
                }
            }
            light = smoothed;
        }

        /// <summary>
        /// Reads through RenderTexture.active and then restores the previous target; read must
        /// match the texture's size, which Look keeps by remaking all three together.
        /// </summary>
        private Color32[] Grab(RenderTexture from)
        {
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = from;
            read.ReadPixels(new Rect(0f, 0f, from.width, from.height), 0, 0, false);
            RenderTexture.active = was;
            return read.GetPixels32();
        }
    }
}
