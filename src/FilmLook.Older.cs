/*
 * Sets an exposure, the eye, for the film look on the active "Camera 00" and hands Film a grade
 * built from it every frame. Hook hangs a command buffer after forward transparent geometry that
 * halves the picture into temporary ARGBHalf targets until it fits within 96 by 54, optionally
 * runs the first of them through a cleaning shader, and copies the result into small for Read.
 * LateUpdate rebuilds that hook when the camera, its size or its HDR state changes, and removes it
 * when the look is not wanted. From the figures Weigh leaves it works out a target in stops, eases
 * the eye towards it, dims the stars and writes Report.
 */
using System;
using System.Reflection;
using Keystone;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalLight
{
    [KSPAddon(KSPAddon.Startup.EveryScene, once: false)]
    public sealed partial class FilmLook : MonoBehaviour
    {
        /// <summary>
        /// Moves towards 1 at 2 per second while the best film is wide, and towards 0 otherwise.
        /// </summary>
        public static float Working;

        /// <summary>
        /// The eye in stops as LateUpdate last set it; 0 while the look is off.
        /// </summary>
        public static float Opened;

        public static string Report = "";

        /// <summary>
        /// Passed to the cleaning material as _CleanMark.
        /// </summary>
        private static Vector4 mark = new Vector4(0f, 0f, 0f, 1f);

        /// <summary>
        /// When true, the whole picture is first copied to a full-size target and halving starts
        /// from that copy.
        /// </summary>
        private static bool WholeFirst = false;

        /// <summary>
        /// Recipe 0 selects the first grade in Look; any other value selects the second.
        /// </summary>
        private static int recipe = 1;

        /// <summary>
        /// Stops added to the exposure of a wide film in the second recipe.
        /// </summary>
        private static float trim = -0.3f;

        /// <summary>
        /// Colour amount of the second recipe when punch is 1.
        /// </summary>
        private static float colourAt1 = 0.03f;

        private Camera metered;
        private CommandBuffer grab;
        private static Shader cleaner;
        /// <summary>
        /// The shader is loaded only once; after a failed load it is not tried again.
        /// </summary>
        private static bool lookedForCleaner;
        private Material clean;
        private Mesh sheet;
        private RenderTexture small;
        private Texture2D read;
        /// <summary>
        /// Wide and high hold the camera size at Hook time, so LateUpdate can tell when to rebuild.
        /// </summary>
        private int wide;
        private int high;
        /// <summary>
        /// Current exposure offset in stops, eased towards the target in LateUpdate.
        /// </summary>
        private float eye;

        private void Awake()
        {
            Daylight.Setup();
        }

        private void OnDestroy()
        {
            Stars(1f, true);
            Unhook();
            Report = "";
        }

        /// <summary>
        /// The buffer is taken off the camera before it is released; every reference is then
        /// nulled, so a second call does nothing.
        /// </summary>
        private void Unhook()
        {
            if (metered != null && grab != null) metered.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, grab);
            if (grab != null) grab.Release();
            if (small != null) { small.Release(); Destroy(small); }
            if (read != null) Destroy(read);
            metered = null;
            grab = null;
            small = null;
            read = null;
            if (clean != null) Destroy(clean);
            if (sheet != null) Destroy(sheet);
            clean = null;
            sheet = null;
        }

        private void Hook(Camera cam)
        {
            // Unhooking first means a camera never carries two of these buffers.
            Unhook();
            metered = cam;
            wide = cam.pixelWidth;
            high = cam.pixelHeight;
            grab = new CommandBuffer { name = "Natural Light: how bright the view is" };
            if (!lookedForCleaner)
            {
                lookedForCleaner = true;
                cleaner = OwnShader.Load("clean.bundle", "NaturalLight/Clean", "blacking out pixels that are not numbers", out string why);
                if (cleaner == null) Kit.Log("Natural Light", "pixels that are not numbers are left to the film: " + why);
            }
            if (cleaner != null && cam.allowHDR)
            {
                clean = new Material(cleaner);
                clean.SetVector("_CleanSheet", new Vector4(1f, 1f, 0.5f, 1f));
                clean.SetVector("_CleanMark", mark);
                sheet = OwnShader.Sheet();
            }
            // Halving starts at half size; a 1920 by 1080 camera goes through four targets, from
            // 960 by 540 down to 120 by 67, and ends at 60 by 33.
            int w = Mathf.Max(1, wide / 2), h = Mathf.Max(1, high / 2);
            int n = 0, pass = -1;
            RenderTargetIdentifier from = BuiltinRenderTextureType.CameraTarget;
            int wholePass = -1;
            if (WholeFirst)
            {
                wholePass = Shader.PropertyToID("_NaturalLightViewWhole");
                grab.GetTemporaryRT(wholePass, wide, high, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
                grab.Blit(BuiltinRenderTextureType.CameraTarget, wholePass);
                from = wholePass;
            }
            while (w > 96 || h > 54)
            {
                string name = "_NaturalLightView" + n++;
                int p = Shader.PropertyToID(name);
                grab.GetTemporaryRT(p, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
                grab.Blit(from, p);
                // Only the first target is cleaned: a sheet is drawn onto the camera target with
                // that target as _CleanScene, and the result is copied back over it.
                if (n == 1 && clean != null)
                {
                    grab.SetGlobalTexture("_CleanScene", p);
                    grab.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    grab.DrawMesh(sheet, Matrix4x4.identity, clean, 0, 0);
                    grab.Blit(BuiltinRenderTextureType.CameraTarget, p);
                }
                // Each target is released once the next is filled; on the first pass the full-size
                // copy is released instead.
                if (pass != -1) grab.ReleaseTemporaryRT(pass);
                else if (wholePass != -1) { grab.ReleaseTemporaryRT(wholePass); wholePass = -1; }
                from = p;
                pass = p;
                w = Mathf.Max(1, w / 2);
                h = Mathf.Max(1, h / 2);
            }
            // Small is a lasting texture, so Read can still reach it after the buffer's temporary
            // targets are released.
            small = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBHalf) { filterMode = FilterMode.Bilinear, name = "Natural Light: the view, small" };
            small.Create();
            grab.Blit(from, small);
            if (pass != -1) grab.ReleaseTemporaryRT(pass);
            if (wholePass != -1) grab.ReleaseTemporaryRT(wholePass);
            cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, grab);
            read = new Texture2D(w, h, TextureFormat.RGBAHalf, false, linear: true);
            // History is reset only when a cleaning material was made.
            if (clean != null) Forget(cam);
        }

        /// <summary>
        /// Looks for a component by the type name "PostProcessLayer" through reflection and calls
        /// its public parameterless ResetHistory if it has one; any exception is ignored.
        /// </summary>
        private static void Forget(Camera cam)
        {
            try
            {
                foreach (var component in cam.GetComponents<Component>())
                    if (component != null && component.GetType().Name == "PostProcessLayer")
                    {
                        var reset = component.GetType().GetMethod("ResetHistory", Type.EmptyTypes);
                        if (reset != null) reset.Invoke(component, null);
                    }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the first active and enabled camera named "Camera 00" in Camera.allCameras, or
        /// null.
        /// </summary>
        private static Camera? Last()
        {
            foreach (var cam in Camera.allCameras)
            {
                if (cam != null && cam.name == "Camera 00" && cam.isActiveAndEnabled) return cam;
            }
            return null;
        }

        private bool Wanted => Daylight.On && Daylight.Filmed != null && (bool)Daylight.Filmed && Daylight.Near && !MapView.MapIsEnabled;

        /// <summary>
        /// Each Daylight setting counts as 1 when unset.
        /// </summary>
        internal static Grade Look(IFilm film, float eye, float air)
        {
            float punch = Daylight.Punch != null ? (float)Daylight.Punch : 1f;
            float light = Daylight.Glow != null ? (float)Daylight.Glow : 1f;
            float spread = Daylight.Creases != null ? (float)Daylight.Creases : 1f;
            float darkening = Daylight.Marks != null ? (float)Daylight.Marks : 1f;
            Grade g = Grade.None;
            if (recipe == 0)
            {
                g.curve = 2;
                g.exposure = (film.Wide ? 0.2f : 0f) + eye;
                g.contrast = 0.1f * punch;
                g.colour = 0.1f * punch;
                g.warmth = 0.04f * punch;
                g.dark = Color.Lerp(Color.white, new Color(0.965f, 0.99f, 1.05f), Mathf.Clamp01(punch) * air);
                g.bright = Color.Lerp(Color.white, new Color(1.045f, 1f, 0.94f), Mathf.Clamp01(punch) * (0.4f + 0.6f * air));
                g.glowTint = new Color(1f, 0.965f, 0.91f);
            }
            else
            {
                g.curve = 1;
                g.exposure = (film.Wide ? 0.2f + trim : 0f) + eye;
                g.contrast = 0.19f * punch;
                // With punch 1, colour is 0.03; with punch 2, 0.03 + 0.12 = 0.15; with punch 0.5,
                // 0.015.
                g.colour = colourAt1 * Mathf.Clamp01(punch) + 0.12f * Mathf.Max(0f, punch - 1f);
                g.warmth = 0.01f * punch;
                g.bright = Color.Lerp(Color.white, new Color(1.01f, 1f, 0.988f), Mathf.Clamp01(punch) * (0.4f + 0.6f * air));
                g.glowTint = new Color(1f, 0.985f, 0.96f);
            }
            g.glow = 0.85f * light;
            g.glowFrom = 1f;
            g.glowWide = 7.5f;
            g.nooks = 0.62f * spread;
            g.corners = 0.42f * darkening;
            g.fringe = 0.3f * darkening;
            // Grain starts once the eye passes 0.8 stops and reaches 0.12 times the grain setting
            // at 3.2; an eye of 2 gives 0.06 at setting 1.
            g.grain = Mathf.Clamp01((eye - 0.8f) / 2.4f) * 0.12f * (Daylight.Grain != null ? (float)Daylight.Grain : 1f);
            return g;
        }

        private void LateUpdate()
        {
            IFilm film = Wanted ? Film.Best : null;
            // The time step is capped at 0.1 s, so one long frame cannot jump the value.
            Working = Mathf.MoveTowards(Working, film != null && film.Wide ? 1f : 0f, 2f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            // With the look off, every figure is reset and set to NaN, so nothing stale drives the
            // eye when it comes back.
            if (!Wanted)
            {
                if (metered != null) Unhook();
                Report = "";
                found = float.NaN;
                view = float.NaN;
                eye = 0f;
                Opened = 0f;
                Stars(1f, true);
                return;
            }
            if (film == null)
            {
                if (metered != null) Unhook();
                Stars(1f, true);
                Report = "Film look: " + Film.WhyNot;
                return;
            }
            float setting = Daylight.Eye != null ? (float)Daylight.Eye : 1f;
            Camera cam = Last();
            // An eye setting of 0 or less also stops Update from calling Read, so the figures stay
            // NaN.
            if (setting <= 0f)
            {
                found = float.NaN;
                view = float.NaN;
            }
            // The buffer is dropped only when the eye is off and the cleaning shader was looked
            // for and not found; otherwise, with a camera, it is rebuilt when the camera, its
            // size, or whether a cleaning material should exist has changed.
            if (setting <= 0f && cleaner == null && lookedForCleaner)
            {
                if (metered != null) Unhook();
            }
            else if (cam != null)
            {
                if (cam != metered || cam.pixelWidth != wide || cam.pixelHeight != high || (clean != null) != (cleaner != null && cam.allowHDR))
                    Hook(cam);
            }
            sunIn = Vector3.zero;
            if (cam != null && Daylight.Near && Planetarium.fetch != null && Planetarium.fetch.Sun != null)
            {
                Vector3 toSun = ((Vector3)(Planetarium.fetch.Sun.position - Daylight.Here)).normalized;
                // A point 1000 units towards the sun is projected; its z is negative when the sun
                // is behind the camera.
                sunIn = cam.WorldToViewportPoint(cam.transform.position + toSun * 1000f);
            }
            float target = 0f;
            if (!float.IsNaN(view) && setting > 0f)
            {
                float limit = 3.2f * Mathf.Min(setting, 1.25f);
                // The view opens 0.6 stops for each stop it lies below 0.26: a view of 0.065 is
                // two stops under and gives 1.2 at setting 1.
                float open = Mathf.Max(0f, Mathf.Log(0.26f / Mathf.Max(view, 1e-06f), 2f)) * 0.6f * setting;
                // Opening is also capped so the brightest few pixels reach no more than 0.35 in
                // flight, or 2.2 elsewhere.
                open = Mathf.Min(open, Mathf.Log((HighLogic.LoadedSceneIsFlight ? 0.35f : 2.2f) / Mathf.Max(top, 1e-06f), 2f));
                open = Mathf.Clamp(open, 0f, limit);
                // Above 0.26 the lit mean closes the eye 0.65 stops per stop.
                float close = found > 0.26f ? Mathf.Log(0.26f / found, 2f) * 0.65f * setting : 0f;
                if (topAway > 2.4f)
                    close = Mathf.Min(close, Mathf.Log(2.4f / topAway, 2f) * Mathf.Min(setting, 1f) * Mathf.Clamp01(glaring / 0.04f));
                float lit = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.002f, 0.02f, middling));
                // Closing is limited to -0.6 stops for a median of 0.002 or less, and to -2.5 for
                // a median of 0.02 or more.
                close = Mathf.Max(close, Mathf.Lerp(-0.6f, -2.5f, lit));
                // Opening wins whenever it is positive.
                target = open > 0f ? open : close;
                // Clouds raise the target by up to 0.6 stops times Clouded times the setting, but
                // only as far as the view lies below 0.42.
                float cloudy = Mathf.Min(0.6f * Daylight.Clouded * setting, Mathf.Max(0f, Mathf.Log(0.42f / Mathf.Max(view, 1e-06f), 2f)));
                target = Mathf.Max(target, Mathf.Min(cloudy, limit));
            }
            // The eye closes at 3 stops per second and opens at 0.45.
            float speed = target < eye ? 3f : 0.45f;
            eye = Mathf.MoveTowards(eye, target, speed * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            Opened = eye;
            Stars(!float.IsNaN(view) && setting > 0f
                ? Mathf.Lerp(1f, Mathf.Pow(0.14f / Mathf.Max(top, 0.14f), 0.9f), Mathf.Clamp01(setting))
                : 1f);
            Grade grade = Look(film, eye, Daylight.Air);
            Film.Ask("Natural Light", grade);
            Report = "Film look by " + film.Name
                + (film.Wide ? "" : " (the game is not keeping more than white in its picture: switch \"hdr\" on in the TUFX profile for the film curve and the glow to have anything to work on)")
                + (float.IsNaN(view)
                    ? "."
                    : ": the view " + Mathf.LinearToGammaSpace(view).ToString("F2") + " bright ("
                        + Mathf.RoundToInt(100f * filled) + "% of it not black, its brightest part " + Mathf.LinearToGammaSpace(top).ToString("F2")
                        + (sunIn.z > 0f && topAway < top * 0.98f ? ", " + Mathf.LinearToGammaSpace(topAway).ToString("F2") + " but for the sun" : "")
                        + "); the eye " + (eye >= 0f ? "+" : "") + eye.ToString("F1") + " stops"
                        + (stars < 0.97f ? ", the stars at " + Mathf.RoundToInt(100f * stars) + "%" : "")
                        + ".");
        }

        /// <summary>
        /// Starts at -10 so Update checks the buffer order on its first frame.
        /// </summary>
        private float orderLooked = -10f;
    }
}
