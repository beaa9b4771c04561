/*
 * Each frame after the scene updates, the add-on first checks the lighting settings and the game's
 * cameras. At most twice a second it picks the nearest visible EVA Kerbal, and it goes on only if
 * that Kerbal's visor is close and large enough on screen. It then redraws faces of a cube map
 * through one hidden camera and moves a reflection probe to the head. Pick, VisorOf and Find
 * choose the Kerbal and its faceplate renderer, Make builds the camera, probe and two cube
 * textures on first use, and Draw renders the layered passes. The two textures are swapped so the
 * probe samples one while the other is refreshed, and Report holds the matching status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using KSP.UI.Screens.Flight;

namespace NaturalLight
{
    // Gives the faceplate of the nearest Kerbal on screen a live reflection of what is round it.
    //
    // One hidden camera draws a cube map in three passes: the galaxy cube from its own centre, the
    // scaled-space scene from where the head is in scaled space, and the flight scene from the head
    // itself, each drawn over the one before. A custom reflection probe on the head then shows it.
    // Once the cube is full, one face is redrawn per pass, and a finished cube is always the one shown.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Visors : MonoBehaviour
    {
        /// <summary>
        /// Size is the edge of each cube face in pixels, and Reach is the largest camera-to-head
        /// distance; Pick also starts its search at Reach, so nobody at or beyond it is chosen.
        /// </summary>
        private const int Size = 128;
        private const float Reach = 60f;
        /// <summary>
        /// A width in screen pixels, compared in LateUpdate with the visor's bounding diameter
        /// divided by the world size of one pixel at the visor's distance.
        /// </summary>
        private const float Smallest = 10f;

        private Camera cam;
        private RenderTexture cube, shown;
        private ReflectionProbe probe;
        private KerbalEVA who;
        private Renderer visor;

        // The face of the cube drawn next, in turn, so every direction is refreshed.
        private int face;
        /// <summary>
        /// Head position at the last draw; moving more than 0.05 from it makes refreshes four times
        /// as frequent.
        /// </summary>
        private Vector3 drawnAt;
        /// <summary>
        /// False after a new Kerbal is picked, which makes the next draw cover all six faces and
        /// keeps the probe hidden until then.
        /// </summary>
        private bool filled;

        private static Visors running;

        // Status text: whose visor is mirrored, or that it is too far off.
        public static string Report = "";
        private readonly List<Renderer> body = new List<Renderer>();
        /// <summary>
        /// Runs parallel to body: entry i holds body[i]'s forceRenderingOff from before Draw
        /// changed it.
        /// </summary>
        private readonly List<bool> wasOff = new List<bool>();
        private string words = "", farWords = "";
        /// <summary>
        /// Starting at -10 makes the first LateUpdate call Pick at once, since unscaledTime + 10
        /// exceeds 0.5.
        /// </summary>
        private float lookedAt = -10f;

        private void Awake()
        {
            running = this;
        }

        private void OnDestroy()
        {
            // The check stops a newer instance's registration from being cleared by an older one.
            if (running == this) running = null;
            Show(false);
            if (probe != null) Destroy(probe.gameObject);
            if (cam != null) Destroy(cam.gameObject);
            if (cube != null) { cube.Release(); Destroy(cube); }
            if (shown != null) { shown.Release(); Destroy(shown); }
        }

        private void Show(bool on)
        {
            // The property is written only when the state actually changes.
            if (probe != null && probe.enabled != on) probe.enabled = on;
        }

        private void LateUpdate()
        {
            // Reflections is checked for null before the cast, so an unset value counts as off.
            bool wanted = Daylight.On && Daylight.Reflections != null && (bool)Daylight.Reflections
                && Daylight.FlightReady && !MapView.MapIsEnabled;

            Camera eye = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // Draw uses these cameras without null checks, so all of them must exist before going
            // on.
            if (!wanted || eye == null || GalaxyCubeControl.Instance == null
                || ScaledCamera.Instance == null || ScaledCamera.Instance.cam == null)
            {
                Show(false);
                Report = "";
                return;
            }

            // The nearest Kerbal is looked for at most twice a second, or when the one picked is gone.
            if (Time.unscaledTime - lookedAt > 0.5f || who == null || visor == null)
            {
                lookedAt = Time.unscaledTime;
                Pick(eye);
            }

            // A suit nobody looks at costs nothing.
            if (who == null || visor == null || !visor.gameObject.activeInHierarchy)
            {
                Show(false);
                Report = "";
                return;
            }

            Vector3 head = visor.bounds.center;
            float off = Vector3.Distance(head, eye.transform.position);

            // When the visor is too far off, only the text changes, and the probe and its last
            // cube are left as they were.
            if (off > Reach)
            {
                Report = farWords;
                return;
            }

            // A visor too small on the screen to be worth drawing is left as it is.
            float pixel = 2f * Mathf.Tan(eye.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, eye.pixelHeight);
            float width = 2f * visor.bounds.extents.magnitude;
            if (width / Mathf.Max(off * pixel, 1e-4f) < Smallest)
            {
                Report = farWords;
                return;
            }

            Make();
            probe.transform.position = head;
            Show(filled);

            // The squared lengths are compared so no square root is taken.
            bool moved = (head - drawnAt).sqrMagnitude > 0.05f * 0.05f;
            // Once the cube is filled, a face is drawn on every 2nd frame while the head moves and
            // on every 8th frame otherwise.
            if (filled && Time.frameCount % (moved ? 2 : 8) != 0)
            {
                Report = words;
                return;
            }
            drawnAt = head;

            // The mask selects faces: 0x3f draws all six, otherwise one bit is set, for example
            // face 3 gives 8.
            Draw(head, filled ? 1 << face : 0x3f);
            if (filled) face = (face + 1) % 6;
            // The swap happens straight after the first full draw and then each time face 5 has
            // just been drawn, so each face drawn in between goes into the texture that is not
            // being shown.
            if (face == 0 || !filled)
            {
                // The finished cube is shown, and the next one is drawn in behind it.
                var t = shown; shown = cube; cube = t;
                probe.customBakedTexture = shown;
            }
            filled = true;
            Show(true);
            Report = words;
        }

        // The closest visible Kerbal within reach, or nobody.
        private void Pick(Camera eye)
        {
            KerbalEVA bestEva = null;
            Renderer bestVisor = null;
            // Starting at Reach rather than infinity also filters out Kerbals that are too
            // distant.
            float near = Reach;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null) continue;
                KerbalEVA k = v.evaController;
                // Single-part vessels without an evaController are skipped; larger vessels are
                // searched part by part for the first KerbalEVA module.
                if (k == null && v.parts.Count > 1)
                    foreach (Part p in v.parts)
                    {
                        k = p.FindModuleImplementing<KerbalEVA>();
                        if (k != null) break;
                    }
                if (k == null) continue;
                Renderer r = VisorOf(k);
                // isVisible is Unity's flag that the renderer was drawn by some camera, so Kerbals
                // out of view are ignored.
                if (r == null || !r.gameObject.activeInHierarchy || !r.isVisible) continue;
                float d = Vector3.Distance(r.bounds.center, eye.transform.position);
                if (d < near) { near = d; bestEva = k; bestVisor = r; }
            }
            // Keeping the same Kerbal, or nobody again, leaves the cube, face counter and texts
            // untouched.
            if (bestEva == who) return;
            filled = false;
            face = 0;
            who = bestEva;
            visor = bestVisor;
            body.Clear();
            if (who == null) return;
            // Only active renderers are collected; these are the ones Draw hides.
            foreach (Renderer r in who.GetComponentsInChildren<Renderer>(false)) body.Add(r);
            // The name is that of the part's first crew member, or else the vessel's name.
            string name = who.part != null && who.part.protoModuleCrew.Count > 0
                ? who.part.protoModuleCrew[0].name : who.vessel.vesselName;
            words = "Visors: " + name + "'s mirrors what is round them.";
            farWords = "Visors: " + name + "'s too far off to be worth it.";
        }

        // The suit's faceplate, remembered per Kerbal.
        private static readonly Dictionary<KerbalEVA, Renderer> visors = new Dictionary<KerbalEVA, Renderer>();

        private static Renderer VisorOf(KerbalEVA k)
        {
            Renderer known;
            // A cached miss is stored as null and fails the second test, and Unity's overloaded ==
            // also treats a destroyed renderer as null, so both are looked up again.
            if (visors.TryGetValue(k, out known) && known != null) return known;
            // A miss is looked for again next time; the cache is emptied once it holds more than 64.
            if (visors.Count > 64) visors.Clear();
            Renderer v = Find(k);
            visors[k] = v;
            return v;
        }

        // A renderer with a Standard shader named "visor", or else the first whose name contains it.
        private static Renderer Find(KerbalEVA k)
        {
            Renderer fallback = null;
            foreach (Renderer r in k.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                // Only renderers whose shared material uses a shader whose name starts with
                // "Standard" count, for both the exact and the fallback match. An exact,
                // case-sensitive "visor" returns at once, otherwise the first case-insensitive
                // match is kept.
                if (m == null || m.shader == null || !m.shader.name.StartsWith("Standard")) continue;
                if (r.name == "visor") return r;
                if (fallback == null && r.name.IndexOf("visor", StringComparison.OrdinalIgnoreCase) >= 0)
                    fallback = r;
            }
            return fallback;
        }

        // Made lazily, the first time a visor is worth drawing.
        private void Make()
        {
            if (cube == null) cube = Cube();
            if (shown == null) shown = Cube();
            if (cam == null)
            {
                GameObject g = new GameObject("Natural Light visor camera");
                cam = g.AddComponent<Camera>();
                // A disabled camera renders only when RenderToCubemap is called on it.
                cam.enabled = false;
                cam.allowHDR = true;
                cam.allowMSAA = false;
                cam.renderingPath = RenderingPath.Forward;
                cam.useOcclusionCulling = false;
            }
            if (probe == null)
            {
                GameObject g = new GameObject("Natural Light visor probe");
                probe = g.AddComponent<ReflectionProbe>();
                // Custom mode makes the probe show customBakedTexture instead of baking its own.
                probe.mode = ReflectionProbeMode.Custom;
                probe.hdr = true;
                // A 3 m box round the faceplate, without box projection.
                probe.size = new Vector3(3f, 3f, 3f);
                // Higher importance makes this probe take precedence over others whose volumes
                // overlap the head.
                probe.importance = 100;
                probe.boxProjection = false;
                probe.customBakedTexture = shown;
                probe.enabled = false;
            }
        }

        private static RenderTexture Cube()
        {
            // A half-float format keeps HDR values when the platform supports it, otherwise 8 bits
            // per channel are used.
            RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
            // The 16-bit depth buffer lets the passes depth-test their own geometry.
            RenderTexture t = new RenderTexture(Size, Size, 16, fmt, RenderTextureReadWrite.Default);
            t.dimension = TextureDimension.Cube;
            // Mip levels are regenerated after each render, which the Standard shader samples for
            // rougher surfaces.
            t.useMipMap = true;
            t.autoGenerateMips = true;
            t.name = "Natural Light visor";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.Create();
            return t;
        }

        // The Kerbal's own renderers are hidden for the picture, so the visor does not mirror its own
        // suit, and are put back as they were afterwards.
        private void Draw(Vector3 head, int faces)
        {
            wasOff.Clear();
            foreach (Renderer r in body)
            {
                // Each earlier state is recorded before it is forced off, and the outer finally
                // restores it even if a render throws.
                wasOff.Add(r != null && r.forceRenderingOff);
                if (r != null) r.forceRenderingOff = true;
            }
            try
            {
                Camera scaled = ScaledCamera.Instance.cam, flight = FlightCamera.fetch.mainCamera;

                // The galaxy cube, from its own centre, over black.
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                cam.transform.position = GalaxyCubeControl.Instance.transform.position;
                cam.cullingMask = 1 << 18;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 100f;
                cam.RenderToCubemap(cube, faces);

                // The scaled-space scene, from where the head is there: only depth is cleared, so the
                // galaxy stays behind it.
                cam.clearFlags = CameraClearFlags.Depth;
                // The head's flight-space position is converted to scaled-space coordinates and
                // cast from the double-precision vector.
                cam.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(head);
                cam.cullingMask = scaled.cullingMask;
                cam.nearClipPlane = scaled.nearClipPlane;
                cam.farClipPlane = scaled.farClipPlane;
                cam.RenderToCubemap(cube, faces);

                // The flight scene, from the head, cheaply: no shadows, one pixel light and a coarser
                // level of detail.
                cam.transform.position = head;
                cam.cullingMask = flight.cullingMask;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 30000f;
                // The quality settings are global, so they are saved here and restored in the
                // finally below.
                float sd = QualitySettings.shadowDistance, lod = QualitySettings.lodBias;
                int pl = QualitySettings.pixelLightCount;
                try
                {
                    QualitySettings.shadowDistance = 0;
                    QualitySettings.pixelLightCount = 1;
                    // The level-of-detail bias is scaled relative to the current one, for example
                    // 2.0 becomes 0.8.
                    QualitySettings.lodBias = lod * 0.4f;
                    cam.RenderToCubemap(cube, faces);
                }
                finally
                {
                    QualitySettings.shadowDistance = sd;
                    QualitySettings.pixelLightCount = pl;
                    QualitySettings.lodBias = lod;
                }
            }
            finally
            {
                // Index i pairs body[i] with wasOff[i], which holds because body is not changed
                // while Draw runs.
                for (int i = 0; i < body.Count; i++)
                    if (body[i] != null) body[i].forceRenderingOff = wasOff[i];
            }
        }
    }
}
