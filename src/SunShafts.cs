/*
 * Each frame this works out how strongly sun shafts are wanted, from where the sun sits on screen,
 * how high it is and how much air there is, and eases a strength toward that. While the strength
 * is above a small floor, it fills one command buffer on the active "Camera 00" and runs it after
 * transparent things are drawn. The buffer runs three passes on one half-size and two quarter-size
 * textures, then lays the rays over the camera's picture. The shader is loaded at most once. The
 * materials, sheet and buffer are made once and kept, while the textures are made again whenever
 * the picture's size or HDR setting changes.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalLight
{
    // Shafts of sunlight: a command buffer picks out what is bright and far, draws the rays out toward the sun
    // in two passes, and lays the result on the camera's picture.  An asset that will not load says why on the screen.
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class SunShafts : MonoBehaviour
    {
        static Shader shader;              // shafts.bundle
        /// <summary>
        /// Static and set before loading, so a load that fails is not tried again by any instance;
        /// shader stays null and why keeps the reason.
        /// </summary>
        static bool   tried;
        static string why = "";           // why it cannot be, if it cannot
        public static string Report = ""; // what is shown about the shafts

        CommandBuffer commands;
        Camera        onCamera;           // which camera it is added to
        Material      far;                // picks out what is bright and far
        Material      drawnA, drawnB;     // draw the rays out, in two passes
        Material      added;              // lays the rays on the picture
        RenderTexture bright, raysA, raysB;
        Mesh          sheet;
        /// <summary>
        /// True only when this component turned on the camera's depth texture, so Detach takes away
        /// only what it added.
        /// </summary>
        bool          askedDepth;
        float         strength;           // eased

        // Loaded only when shafts are first wanted.
        static void Load()
        {
            tried  = true;
            // The reason for a failed load comes back through why, and the early return in
            // LateUpdate shows it while shafts are still wanted.
            shader = OwnShader.Load("shafts.bundle", "NaturalLight/Shafts", "shafts of sunlight", out why);
            Keystone.Kit.Log("Natural Light", shader != null ? "has shafts of sunlight" : "no shafts of sunlight: " + why);
        }

        void Awake() => Daylight.Setup();

        void OnDestroy()
        {
            Detach();
            Release();
            // Materials made with new Material are not freed with the component, so they are
            // destroyed here.
            foreach (Material m in new[] { far, drawnA, drawnB, added }) if (m != null) Destroy(m);
            if (sheet != null) Destroy(sheet);
            if (commands != null) commands.Release();
            Report = "";
        }

        void Detach()
        {
            if (onCamera != null && commands != null)
            {
                onCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commands);
                if (askedDepth) onCamera.depthTextureMode &= ~DepthTextureMode.Depth;
            }
            onCamera   = null;
            askedDepth = false;
        }

        void Release()
        {
            foreach (RenderTexture t in new[] { bright, raysA, raysB })
                if (t != null) { t.Release(); Destroy(t); }
            // Set to null so the size check in LateUpdate makes new textures next time.
            bright = raysA = raysB = null;
        }

        // The active camera named "Camera 00", if there is one.
        static Camera Last()
        {
            foreach (Camera cam in Camera.allCameras)
                if (cam != null && cam.name == "Camera 00" && cam.isActiveAndEnabled) return cam;
            return null;
        }

        void LateUpdate()
        {
            bool want = Daylight.On && Daylight.Shafts != null && (bool)Daylight.Shafts && Daylight.Near && !MapView.MapIsEnabled;
            if (want && !tried) Load();

            // Null when shafts are not wanted or the shader failed, which leads to the early
            // return that takes the buffer off.
            Camera cam = want && shader != null ? Last() : null;

            // How strongly shafts should be drawn right now.
            float wanted = 0f;
            Vector3 onScreen = Vector3.zero;
            if (cam != null && Planetarium.fetch != null && Planetarium.fetch.Sun != null)
            {
                Vector3 toSun = (Planetarium.fetch.Sun.position - Daylight.Here).normalized;
                // A point 1000 units toward the sun gives the sun's place in the viewport; z above
                // 0 means it is in front of the camera.
                onScreen = cam.WorldToViewportPoint(cam.transform.position + toSun * 1000f);
                float facing = Vector3.Dot(cam.transform.forward, toSun);
                // Full while the sun's larger offset from the centre is at most 0.375, falling to
                // 0 at an offset of 1; at the screen's edge (offset 0.5) this gives 1.6 - 0.8 =
                // 0.8.
                float inView = onScreen.z > 0f ? Mathf.Clamp01(1.6f - Mathf.Max(Mathf.Abs(onScreen.x - 0.5f),
                                                                                Mathf.Abs(onScreen.y - 0.5f)) * 1.6f) : 0f;
                // 0 when SunUp is -0.06 or lower, 1 from 0 upward.
                float day    = Mathf.InverseLerp(-0.06f, 0f, Daylight.SunUp);   // shafts are of the sun, not of the night
                // Facing is full once the dot is 0.5 or more; the square root softens thin air, so
                // an Air of 0.25 gives 0.5.
                wanted = Mathf.Clamp01(facing * 2f) * inView * day * Mathf.Sqrt(Mathf.Clamp01(Daylight.Air));
            }

            // Stronger as the sun gets low, scaled by the setting.
            float grade = (0.5f + 1.3f * Mathf.Clamp01(1f - Daylight.SunUp / 0.5f)) * (Daylight.ShaftLight != null ? (float)Daylight.ShaftLight : 1f);
            // Grade is 0.5 when SunUp is 0.5 or more and rises to 1.8 when SunUp is 0, times the
            // setting; a setting of zero or below turns the shafts off.
            if (grade <= 0f) wanted = 0f;

            // Unscaled time with a 0.1 s cap, so pausing or a long frame moves the strength by at
            // most 0.2 at once.
            strength = Mathf.MoveTowards(strength, wanted, 2f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));

            if (cam == null || strength <= 0.003f)
            {
                if (onCamera != null) { Detach(); Release(); }
                // A reason is shown only when shafts are wanted and the shader could not be had.
                Report = want && shader == null && why.Length > 0 ? "No shafts of sunlight: " + why + "." : "";
                return;
            }

            if (commands == null)
            {
                commands = new CommandBuffer { name = "Natural Light: shafts of sunlight" };
                far     = new Material(shader);
                drawnA  = new Material(shader);
                drawnB  = new Material(shader);
                added   = new Material(shader);
                foreach (Material m in new[] { far, drawnA, drawnB, added })
                    m.SetVector("_ShaftSheet", new Vector4(1f, 1f, 0.5f, 1f));    // the sheet fills the camera's picture
                sheet = OwnShader.Sheet();
            }

            int w = cam.pixelWidth, h = cam.pixelHeight;
            // A tiny picture returns early; a buffer already on the camera keeps last frame's
            // commands.
            if (w < 32 || h < 32) return;

            // Half floats keep values brighter than 1 on HDR cameras.
            RenderTextureFormat hdr = cam.allowHDR ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
            // All three textures are made together, so checking bright is enough; 1920x1080 gives
            // 960x540 for bright and 480x270 for the rays.
            if (bright == null || bright.width != w / 2 || bright.height != h / 2 || bright.format != hdr)
            {
                Release();
                bright = new RenderTexture(w / 2,              h / 2,              0, hdr) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Natural Light shafts: what is bright and far" };
                raysA  = new RenderTexture(Mathf.Max(1, w / 4), Mathf.Max(1, h / 4), 0, hdr) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Natural Light shafts: one" };
                raysB  = new RenderTexture(Mathf.Max(1, w / 4), Mathf.Max(1, h / 4), 0, hdr) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Natural Light shafts: two" };
            }

            float reversed = SystemInfo.usesReversedZBuffer ? 1f : 0f;
            // The third part is the picture's aspect, for example 1920/1080 ≈ 1.78.
            var   sun      = new Vector4(onScreen.x, onScreen.y, (float)w / h, 0f);

            // Only the third part changes each frame, carrying the eased strength times grade.
            var look = new Vector4(0.42f, 1.15f, 0.95f * strength * grade, 0.9f);

            Color tint = Daylight.Sunlight;
            float gauge = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b));
            // Dividing by the largest channel brings the brightest one to 1, then it moves 80% of
            // the way from white; (1, 0.5, 0.25) becomes (1, 0.6, 0.4).
            tint = gauge > 0.01f ? Color.Lerp(Color.white, tint / gauge, 0.8f) : Color.white;   // mostly the sun's colour, at full brightness

            far.SetVector("_ShaftStage", new Vector4(1f, reversed, 0f, 0f));
            var drawn = new[] { drawnA, drawnB };
            var dist  = new[] { 0.3f, 0.9f };
            for (int i = 0; i < 2; i++)
            {
                drawn[i].SetVector("_ShaftStage", new Vector4(2f, reversed, 0f, 0f));
                drawn[i].SetVector("_ShaftSun",   new Vector4(sun.x, sun.y, sun.z, dist[i]));
                drawn[i].SetVector("_ShaftLook",  look);
                // The passes chain: bright feeds raysA with reach 0.3, and raysA feeds raysB with
                // reach 0.9.
                drawn[i].SetTexture("_ShaftRays", i == 0 ? bright : raysA);
            }
            added.SetVector("_ShaftStage", new Vector4(3f, reversed, 0f, 0f));
            added.SetVector("_ShaftTint",  new Vector4(tint.r, tint.g, tint.b, 0.12f));
            added.SetTexture("_ShaftRays", raysB);
            foreach (Material m in new[] { far, added }) { m.SetVector("_ShaftSun", sun); m.SetVector("_ShaftLook", look); }

            if (cam != onCamera) Detach();
            if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0) { cam.depthTextureMode |= DepthTextureMode.Depth; askedDepth = true; }

            // Filled again every frame; a buffer already on the camera picks up the new commands
            // without being added again.
            commands.Clear();
            commands.SetGlobalTexture("_ShaftScene", BuiltinRenderTextureType.CameraTarget);   // the picture before the rays are laid on it
            // Each pass clears its own target to black before it draws the sheet.
            commands.SetRenderTarget(bright);  commands.ClearRenderTarget(false, true, Color.black);  commands.DrawMesh(sheet, Matrix4x4.identity, far,    0, 0);
            commands.SetRenderTarget(raysA);   commands.ClearRenderTarget(false, true, Color.black);  commands.DrawMesh(sheet, Matrix4x4.identity, drawnA, 0, 0);
            commands.SetRenderTarget(raysB);   commands.ClearRenderTarget(false, true, Color.black);  commands.DrawMesh(sheet, Matrix4x4.identity, drawnB, 0, 0);
            commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            commands.DrawMesh(sheet, Matrix4x4.identity, added, 0, 0);

            if (cam != onCamera) { cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commands); onCamera = cam; }
            // Strength shown as a percent, so 0.456 reads as 46%.
            Report = "Shafts of sunlight " + Mathf.RoundToInt(100f * strength) + "%.";
        }
    }
}
