/*
 * Draws a weather haze around the flight camera and reports how far one can see through it. A
 * quarter-second Look reads the local weather into haze strength, top, softness, dust, snow and
 * overcast, and LateUpdate turns those into colours and sun terms, sets them as shader globals and
 * per-camera material values, and fades the veil in and out. Draw attaches the veil to the near
 * and far cameras by command buffer, or as a sheet object laid in front of the near camera when no
 * far camera exists. Turned re-aims each material just before its camera culls, and VeilLaid gives
 * the laid sheet the veil's material only for the camera it belongs to.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Keystone;

namespace NaturalLight
{
    // The weather's haze in the low air, drawn around the camera in flight.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class WeatherVeil : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance: the shader is loaded at most once per session, because tried
        /// stays set even when loading fails.
        /// </summary>
        static Shader shader;
        static bool tried;
        /// <summary>
        /// Once set by an exception in Look, the veil stays off for the rest of the session.
        /// </summary>
        static bool broken;

        /// <summary>
        /// The status line shown to the player; it is emptied whenever there is nothing to say.
        /// </summary>
        public static string Report = "";

        /// <summary>Why there is no veil, when there is not.</summary>
        static string why = "";

        /// <summary>How much of a flash's light the veil takes on.</summary>
        internal static float FlashInAir = 0.002f;

        static readonly int idHandAir = Shader.PropertyToID("_WeatherVeilAir");
        static readonly int idHandColour = Shader.PropertyToID("_WeatherVeilColour");
        static readonly int idHandSun = Shader.PropertyToID("_WeatherVeilSun");
        static readonly int idHandSunColour = Shader.PropertyToID("_WeatherVeilSunColour");
        static readonly int idSeaVeils = Shader.PropertyToID("_SeaVeilsItself");

        /// <summary>
        /// One camera's drawing of the veil: the command buffer it is drawn with and its own
        /// material.
        /// </summary>
        sealed class OnCamera
        {
            public Camera Cam;
            public CommandBuffer Commands;
            public Material Mat;
            public CameraEvent When;
            public bool AskedDepth;
            public bool Laid;
            public bool Sky;
            public float Forward;
        }

        /// <summary>
        /// The near camera draws the veil before opaque image effects, the far camera before all
        /// image effects.
        /// </summary>
        readonly OnCamera near = new OnCamera { When = CameraEvent.BeforeImageEffectsOpaque };
        readonly OnCamera far = new OnCamera { When = CameraEvent.BeforeImageEffects };

        /// <summary>
        /// Written by Draw each frame and read by Face in Turned, so both use the same up and sun
        /// directions.
        /// </summary>
        Vector3 upNow = Vector3.up;
        Vector3 toSunNow = Vector3.up;

        Mesh sheet;
        /// <summary>
        /// Starting ten seconds in the past makes the first LateUpdate look at the weather at once.
        /// </summary>
        float lookedAt = -10f;
        /// <summary>
        /// The veil's fade, from 0 to 1; it scales the haze strength handed to the shader.
        /// </summary>
        float shown;
        float sigma;
        float top, soft;
        float dust, snow;
        /// <summary>
        /// The overcast Look reads, and the eased value actually used for lighting.
        /// </summary>
        float coverOver, coverOverShown;
        float floor;
        bool lidLit;
        /// <summary>
        /// Sunlight bounced back up from the haze, computed in LateUpdate and passed as the w of
        /// the sun colour.
        /// </summary>
        float backUp;
        float seaHigh;
        Color dustColour = new Color(0.8f, 0.5f, 0.3f);

        /// <summary>
        /// Both the command-buffer material and the laid sheet's materials use this render queue.
        /// </summary>
        const int LaidQueue = 2999;
        GameObject laying;
        Material layNothing;
        Camera layingFor;
        /// <summary>
        /// Static, so a failed deck query is never tried again for the rest of the session.
        /// </summary>
        static bool deckMissing;

        float seaRadius = 600000f;

        static void Load()
        {
            // Set before loading so a failed load is not retried every frame.
            tried = true;
            shader = OwnShader.Load("veil.bundle", "NaturalLight/Veil", "the weather's veil", out why);
            Kit.Log("Natural Light", shader != null ? "has the weather's veil" : "no weather's veil: " + why);
        }

        void Awake()
        {
            Daylight.Setup();
            // Every camera's pre-cull passes through Turned, which picks out only the veil's own
            // cameras.
            Camera.onPreCull += Turned;
        }

        // Before a camera of the veil's draws, its material is turned to that camera's view.
        void Turned(Camera cam)
        {
            if (cam == null)
                return;
            if (cam == near.Cam && near.Mat != null)
                Face(near, cam);
            if (cam == far.Cam && far.Mat != null)
                Face(far, cam);
            if (cam == layingFor && laying != null && laying.activeSelf)
            {
                Transform t = cam.transform;
                // The sheet is moved again here because the camera may move after LateUpdate
                // placed it.
                laying.transform.SetPositionAndRotation(t.position + t.forward * 100.0f, t.rotation);
            }
        }

        void Face(OnCamera on, Camera cam)
        {
            Transform t = cam.transform;
            Matrix4x4 P = cam.projectionMatrix;
            // Packs the inverse projection scales and off-centre terms, so the material follows
            // this camera's field of view.
            on.Mat.SetVector("_VeilView", new Vector4(
                1.0f / P.m00, 1.0f / P.m11, P.m02 / P.m00, P.m12 / P.m11));
            // Up and the sun are given in the camera's own right, up and forward axes; w carries
            // the sky flag and the forward-scatter value.
            on.Mat.SetVector("_VeilUp", new Vector4(
                Vector3.Dot(upNow, t.right),
                Vector3.Dot(upNow, t.up),
                Vector3.Dot(upNow, t.forward),
                on.Sky ? 1.0f : 0.0f));
            on.Mat.SetVector("_VeilSun", new Vector4(
                Vector3.Dot(toSunNow, t.right),
                Vector3.Dot(toSunNow, t.up),
                Vector3.Dot(toSunNow, t.forward),
                on.Forward));
        }

        void OnDestroy()
        {
            // Unsubscribe first so no pre-cull reaches a material about to be destroyed.
            Camera.onPreCull -= Turned;
            Detach(near);
            Detach(far);
            foreach (OnCamera on in new[] { near, far })
            {
                if (on.Mat != null) Destroy(on.Mat);
                if (on.Commands != null) on.Commands.Release();
            }
            if (laying != null) Destroy(laying);
            if (layNothing != null) Destroy(layNothing);
            if (sheet != null) Destroy(sheet);
            Report = "";
        }

        void Detach(OnCamera on)
        {
            if (on.Cam != null && on.Commands != null)
            {
                // A laid camera never had the command buffer added, so there is nothing to remove.
                if (!on.Laid)
                    on.Cam.RemoveCommandBuffer(on.When, on.Commands);
                // The depth texture is turned off again only if the veil turned it on.
                if (on.AskedDepth)
                    on.Cam.depthTextureMode &= ~DepthTextureMode.Depth;
            }
            if (on.Laid)
            {
                layingFor = null;
                if (laying != null)
                    laying.SetActive(false);
            }
            on.Cam = null;
            on.AskedDepth = false;
            on.Laid = false;
        }

        static Camera Named(string name)
        {
            Camera c = Names.CameraNamed(name, true);
            return (c != null) ? c : null;
        }

        void LateUpdate()
        {
            // Daylight.Veil is checked for null and then used as a bool, so both must hold for the
            // veil to run.
            bool wanted = Daylight.On && Daylight.Veil != null && Daylight.Veil && Daylight.Near
                && !MapView.MapIsEnabled && !broken;
            Camera cam = (FlightCamera.fetch != null) ? FlightCamera.fetch.mainCamera : null;
            CelestialBody body = FlightGlobals.currentMainBody;

            // The look, a few times a second -- terrain queries are not free.
            if (wanted && cam != null && body != null && body.atmosphere
                && Time.realtimeSinceStartup - lookedAt > 0.25f)
            {
                // Stamped before the look, so a throwing look is not retried within the quarter
                // second.
                lookedAt = Time.realtimeSinceStartup;
                try
                {
                    Look(body, cam.transform.position);
                }
                catch (Exception e)
                {
                    // Zeroing sigma drives the goal to zero, so the veil fades out instead of
                    // vanishing at once.
                    broken = true;
                    sigma = 0.0f;
                    Kit.Log("Natural Light", "the weather's veil stopped: " + e.Message);
                }
            }

            // No veil well above the top of the hazy air.
            bool low =
                cam != null && body != null &&
                body.GetAltitude(cam.transform.position) < (top + 8.0f * soft) + 2000.0f;
            // The veil is wanted only near the hazy air: with the default top 1500 m and soft 150
            // m over ground at 0, that is below 1500 + 1200 + 2000 = 4700 m.
            float goal = wanted && low && body.atmosphere && sigma > 0.00002f ? 1.0f : 0.0f;
            // At most 0.5 per second with the step capped at 0.1 s, so a full fade takes two
            // seconds and a hitch cannot jump it.
            shown = Mathf.MoveTowards(shown, goal, 0.5f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            if (goal > 0.0f && !tried)
                Load();
            // When nothing is drawn, the global air vector is zeroed so other shaders reading it
            // see no haze, and both cameras are let go.
            if (shader == null || shown <= 0.001f || cam == null || body == null)
            {
                Shader.SetGlobalVector(idHandAir, Vector4.zero);
                if (near.Cam != null || far.Cam != null)
                {
                    Detach(near);
                    Detach(far);
                }
                // A failed shader load is reported only while the veil would otherwise be shown.
                Report = wanted && goal > 0.0f && shader == null && why.Length > 0
                    ? "No veil of weather: " + why + "." : "";
                return;
            }
            if (sheet == null)
                sheet = OwnShader.Sheet();

            Vector3d at = cam.transform.position;
            double height = body.GetAltitude(at);
            Vector3 up = ((Vector3)(at - body.position)).normalized;
            Vector3 toSun = (Planetarium.fetch != null && Planetarium.fetch.Sun != null)
                ? ((Vector3)(Planetarium.fetch.Sun.position - at)).normalized : up;
            // The ambient light, brightened by snow: full snow gives 1.25 + 0.8 = 2.05 times the
            // ambient.
            Color own = Daylight.Around * (1.25f + 0.8f * snow);

            // The overcast eases to its new reading with a two-second e-fold.
            coverOverShown = shown < 0.05f
                ? coverOver
                : Mathf.Lerp(coverOverShown, coverOver,
                    1.0f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.1f) / 2.0f));

            // Under a cloud deck, its own light stands in for the sky's.
            float overcast = Mathf.SmoothStep(0.0f, 1.0f,
                Mathf.InverseLerp(0.5f, 0.95f, coverOverShown));
            // A high sun under an open sky keeps the sky's light; clear falls to 0 as the eased
            // overcast nears 0.95 or the sun sets.
            float clear = (1.0f - overcast) * Mathf.Clamp01(Daylight.SunUp * 10.0f + 0.5f);
            Color deckOwn;
            float deckCover;
            bool above = Deck(out deckOwn, out deckCover);
            // Only a fresh deck reading counts, and dust above 0.5 cancels the deck light
            // entirely.
            float deckShare = above
                ? Mathf.Clamp01(deckCover) * (1.0f - clear) * (1.0f - Mathf.Clamp01(dust * 2.0f)) : 0.0f;
            if (deckShare > 0.0f)
            {
                Color g = Daylight.GroundNow.linear;
                float grey = Mathf.Clamp01((g.r + g.g + g.b) / 3.0f);
                // Deck light is scaled between half and full by the ground's mean brightness, then
                // blended in by deckShare.
                own = Color.Lerp(own, deckOwn * (0.5f * (1.0f + grey)), deckShare);
            }
            if (FlashInAir > 0.0f && Daylight.Flash(out Color fBright, out _, out _))
                own += fBright * FlashInAir;

            // Negative channels are clamped before conversion to gamma space; this gamma colour
            // goes both to the globals and to each material.
            Color ownGamma = new Color(
                Mathf.LinearToGammaSpace(Mathf.Max(0.0f, own.r)),
                Mathf.LinearToGammaSpace(Mathf.Max(0.0f, own.g)),
                Mathf.LinearToGammaSpace(Mathf.Max(0.0f, own.b)));
            Color sun = (Sun.Instance != null && Sun.Instance.sunLight != null)
                ? Daylight.Sunlight * (Sun.Instance.sunLight.intensity * 0.33f) : Color.black;
            if (dust > 0.01f)
                sun = Color.Lerp(sun, sun * dustColour, Mathf.Clamp01(dust * 1.5f));
            // Forward scatter runs from 0.80 with no snow to 0.60 in full snow, then pulls toward
            // 0.55 as dust rises to 0.5.
            float forward = Mathf.Lerp(Mathf.Lerp(0.80f, 0.60f, snow), 0.55f, Mathf.Clamp01(dust * 2.0f));
            // The haze's total depth: sigma times the height from ground to the haze top.
            float psi = sigma * Mathf.Max(top - floor, 0.0f);
            float shadowed = dust > 0.01f || (top - floor) >= 1499.0f
                ? 0.7f : 0.85f;
            // Example: sigma 0.001 over 1500 m gives psi 1.5 and shadowed 0.7, so 1 - 1/(1 +
            // 0.3·0.75·1.5) ≈ 0.25, scaled by how high the sun stands; rain leaves lidLit false
            // and this 0.
            backUp = lidLit
                ? (1.0f - 1.0f / (1.0f + (1.0f - shadowed) * 0.75f * psi))
                      * Mathf.Max(0.0f, Vector3.Dot(up, toSun))
                : 0.0f;
            // The same air, colour and sun values are set as shader globals for any shader that
            // reads them.
            Shader.SetGlobalVector(idHandAir, new Vector4(
                sigma * shown, top - (float)height, soft, 0.0f));
            Shader.SetGlobalVector(idHandColour, new Vector4(ownGamma.r, ownGamma.g, ownGamma.b, 0.0f));
            Shader.SetGlobalVector(idHandSun, new Vector4(toSun.x, toSun.y, toSun.z, forward));
            Shader.SetGlobalVector(idHandSunColour, new Vector4(sun.r, sun.g, sun.b, backUp));

            // Whether the sea's own veil was drawn within the last few frames.
            int seaFrame = Mathf.RoundToInt(Shader.GetGlobalFloat(idSeaVeils));
            // The sea's veil writes its frame number as a global; within three frames of the
            // current frame, the near camera leaves the sea to it.
            bool seaHere = seaFrame > 0 && !(Mathf.Abs(Time.frameCount % 1000000 - seaFrame) > 3);
            seaHigh = (body.ocean && height > 0.0) ? (float)height : 0.0f;
            seaRadius = (float)body.Radius;
            Camera nearCam = Named("Camera 00");
            Camera farCam = Named("Camera 01");
            // With no far camera, the near camera draws the sky too and takes the laid sheet
            // instead of a command buffer.
            Draw(near, nearCam, farCam == null, farCam == null, seaHere, up, toSun, height, ownGamma, sun, forward);
            Draw(far, farCam, true, false, false, up, toSun, height, ownGamma, sun, forward);

            // Inverts the sigma formula in Look: seeing 1000 m gives sigma 0.003912 - 0.0001304,
            // and 3.912 / 0.003912 reads back 1000 m; seeing at 30000 m or more makes sigma 0 and
            // shows "far".
            Report = "Weather in the air: seeing "
                + (sigma > 0.0f ? Far(3.912f / (sigma + 0.0001304f)) : "far")
                + (shown < 0.99f ? " (" + Mathf.RoundToInt(100.0f * shown) + "%)" : "") + ".";
        }

        static string Far(float metres)
        {
            // Example: 12345 m shows "12 km"; 1234 m is rounded to tens and shows "1230 m".
            return (metres >= 2000.0f)
                ? (metres / 1000.0f).ToString("F0") + " km"
                : (Mathf.Round(metres / 10.0f) * 10.0f).ToString("F0") + " m";
        }

        void Draw(OnCamera on, Camera cam, bool sky, bool laid, bool leaveSea,
                  Vector3 up, Vector3 toSun, double alt, Color own, Color sun, float forward)
        {
            if (cam == null)
            {
                Detach(on);
                return;
            }
            // The command buffer and material are made once per camera slot and reused across
            // camera changes.
            if (on.Commands == null)
            {
                on.Commands = new CommandBuffer { name = "Natural Light: the weather's veil" };
                on.Mat = new Material(shader) { renderQueue = LaidQueue };
                on.Mat.SetVector("_VeilSheet", new Vector4(1.0f, 1.0f, 0.5f, 1.0f));
            }
            // Stored for Turned, which re-aims this material before the camera culls.
            upNow = up;
            toSunNow = toSun;
            on.Sky = sky;
            on.Forward = forward;
            Face(on, cam);
            on.Mat.SetVector("_VeilAir", new Vector4(
                sigma * shown, top - (float)alt, soft, 60000.0f));
            on.Mat.SetVector("_VeilColour", new Vector4(own.r, own.g, own.b,
                SystemInfo.usesReversedZBuffer ? 1.0f : 0.0f));
            on.Mat.SetVector("_VeilSunColour", new Vector4(sun.r, sun.g, sun.b, backUp));
            CelestialBody body = FlightGlobals.currentMainBody;
            on.Mat.SetVector("_VeilSea", new Vector4(
                seaHigh, seaRadius, leaveSea ? 1.0f : 0.0f,
                (body != null) ? (float)body.Radius : 600000.0f));

            // The buffer is rebuilt only when the camera or the laid mode changes; material values
            // above are refreshed every frame.
            if (cam != on.Cam || laid != on.Laid)
            {
                Detach(on);
                if (laid)
                {
                    layingFor = cam;
                }
                else
                {
                    // A full-screen draw of the sheet with the veil material onto the camera's
                    // target.
                    on.Commands.Clear();
                    on.Commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    on.Commands.DrawMesh(sheet, Matrix4x4.identity, on.Mat, 0, 0);
                    cam.AddCommandBuffer(on.When, on.Commands);
                }
                on.Cam = cam;
                on.Laid = laid;
            }
            if (laid)
                Lay(cam);
            // The veil reads the camera's depth.
            if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                // Noted so Detach turns the depth texture off only when the veil turned it on.
                cam.depthTextureMode |= DepthTextureMode.Depth;
                on.AskedDepth = true;
            }
        }

        // The sheet laid in the scene in front of the camera, drawn as an object rather than
        // by a command buffer.
        void Lay(Camera cam)
        {
            if (laying == null)
            {
                laying = new GameObject("Natural Light: the weather's veil, laid on");
                laying.AddComponent<MeshFilter>().sharedMesh = sheet;
                MeshRenderer r = laying.AddComponent<MeshRenderer>();
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
                r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                layNothing = new Material(shader)
				{
					name = "Natural Light: the veil laid on (nothing)",
					renderQueue = LaidQueue
				};
                layNothing.SetVector("_VeilSheet", new Vector4(0.0f, 0.0f, 0.0f, 1.0f));
                r.sharedMaterial = layNothing;
                laying.AddComponent<VeilLaid>().Owner = this;
            }
            if (!laying.activeSelf)
                laying.SetActive(true);

            // The sheet goes on layer 15 if the camera renders it, else on the lowest layer the
            // camera renders, else layer 0.
            int layer = (cam.cullingMask & (1 << 15)) != 0 ? 15 : 0;
            if ((cam.cullingMask & (1 << layer)) == 0)
                for (int i = 0; i < 32; i++)
                    if ((cam.cullingMask & (1 << i)) != 0) { layer = i; break; }
            laying.layer = layer;
            Transform t = cam.transform;
            laying.transform.SetPositionAndRotation(t.position + t.forward * 100.0f, t.rotation);
        }

        /// <summary>
        /// The material for the laid sheet, for each camera: the veil's own for the camera it
        /// is laid for, or the one that draws nothing.
        /// </summary>
        internal Material LaidFor(Camera cam)
        {
            // Any other camera that sees the sheet gets the material whose sheet vector is zero.
            return (cam != null && cam == layingFor && near.Laid && near.Mat != null)
                ? near.Mat : layNothing;
        }

        // What the cloud deck overhead gives, if the weather has it; once asking fails, it is
        // not asked again.
        static bool Deck(out Color light, out float cover)
        {
            light = Color.black;
            cover = 0.0f;
            // A failed deck query returns no deck with black light and zero cover.
            if (deckMissing)
                return false;
            // Any exception marks the deck missing for good.
            try { return AskDeck(out light, out cover); }
            catch (Exception) { deckMissing = true; return false; }
        }

        /// <summary>
        /// Kept out of line so that a failure to bind the Weather members is raised inside Deck's
        /// try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool AskDeck(out Color light, out float cover)
        {
            light = Weather.CloudLight;
            cover = Weather.CloudLightCover;
            // A deck reading ten or more seconds old counts as no deck.
            return Time.unscaledTime - Weather.CloudLightAt < 10.0f;
        }

		/// <summary>The weather where the camera is, refreshed each quarter second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Look(CelestialBody body, Vector3 camera)
        {
            // Reset first so that without weather the haze is zero and the lid counts as lit.
            sigma = 0.0f;
            snow = 0.0f;
            lidLit = true;
            coverOver = 0.0f;
            if (!Weather.There)
                return;
            double lat = body.GetLatitude(camera);
            double lon = body.GetLongitude(camera);
            WeatherHere w = Weather.At(body, lat, lon, Planetarium.GetUniversalTime());
            // The camera's altitude decides which cloud layers count as overhead in Open.
            float alt = (float)body.GetAltitude(camera);

            // The overcast above the camera, layer by layer.
            coverOver = 1.0f - Open(w.Low, alt) * Open(w.Middle, alt) * Open(w.High, alt);

            // The seeing of the haze in the air.
            sigma = Mathf.Max(0.0f, 3.912f / Mathf.Max(w.Seeing, 30.0f) - 0.0001304f);

            // Where the ground stands there.
            double ground = body.TerrainAltitude(lat, lon, true);
            // Over an ocean, a sea floor below zero is taken as the sea surface.
            if (body.ocean && ground < 0.0) ground = 0.0;
            float floor = (float)ground;

            // The top of the hazy air: fog, a low cloud layer, rain, or a default height.
            dust = Mathf.Clamp01(w.Dust);
            // Fog sets the top: FogDeep 100 gives a top 100 m above ground and softness 12 m,
            // clamped between 3 and 25.
            if (w.Fog > 0.02f && w.FogDeep > 1.0f)
            {
                top = floor + Mathf.Max(4.0f, w.FogDeep);
                soft = Mathf.Clamp(0.12f * (top - floor), 3.0f, 25.0f);
            }
            else if (w.Low.Kind == CloudKind.Shallow && w.Low.Cover > 0.05f)
            {
                // Shallow low cloud: the top is its cloud top, but at least 20 m above ground.
                top = Mathf.Max(floor + 20.0f, w.Low.Top);
                soft = Mathf.Max(15.0f, 0.25f * (top - floor));
            }
            else if (w.Low.Kind == CloudKind.Thick && w.Low.Cover > 0.05f)
            {
                // Thick low cloud: at least 200 m of haze, with wide softness.
                top = Mathf.Max(floor + 200.0f, w.Low.Top);
                soft = Mathf.Max(100.0f, 0.3f * (top - floor));
            }
            else if (w.Rain > 0.005f)
            {
                // Rain stops the haze at a clear cloud base, else 1500 m up; the lid is taken as
                // unlit, and only rain reads snow.
                top = w.Low.Cover > 0.15f && w.Low.Base > floor + 50.0f ? w.Low.Base : floor + 1500.0f;
                lidLit = false;
                soft = 200.0f;
                snow = Mathf.Clamp01(w.Snow);
            }
            else
            {
                // With no fog, low cloud or rain, the haze is 1500 m deep.
                top = floor + 1500.0f;
                soft = 150.0f;
            }
            // Stored for LateUpdate's haze depth, apart from the local used above.
            this.floor = floor;
            if (dust > 0.01f)
                dustColour = Daylight.DustColour(Daylight.GroundNow);
        }

		/// <summary>How much of the sky a layer above leaves open.</summary>
        static float Open(CloudLayer l, float alt)
        {
            // Low shallow and thick layers, thin layers and layers at or below the camera leave
            // the sky open.
            if (l.Cover <= 0.02f || l.Top <= alt || l.Kind == CloudKind.Shallow || l.Kind == CloudKind.Thick)
                return 1.0f;
            // Cirrus covers only 0.35 of its cover: middle cover 0.6 leaves 0.4 open, high cirrus
            // at full cover leaves 0.65, so the overcast is 1 - 0.4·0.65 = 0.74.
            float thin = (l.Kind == CloudKind.Cirrus || l.Kind == CloudKind.CirrusCleared) ? 0.35f : 1.0f;
            return 1.0f - Mathf.Clamp01(l.Cover) * thin;
        }
    }

    /// <summary>Gives the laid sheet the right material for each camera that draws it.</summary>
    internal sealed class VeilLaid : MonoBehaviour
    {
        internal WeatherVeil Owner;
        Renderer drawn;

        void OnWillRenderObject()
        {
            if (Owner == null) return;
            if (drawn == null) drawn = GetComponent<Renderer>();
            // Called for every camera about to draw this object, so each camera gets its own
            // material.
            Material m = Owner.LaidFor(Camera.current);
            // The material is only swapped when it differs, avoiding redundant renderer changes.
            if (drawn != null && m != null && drawn.sharedMaterial != m)
                drawn.sharedMaterial = m;
        }
    }
}
