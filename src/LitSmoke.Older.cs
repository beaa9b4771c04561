using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Keystone;

namespace NaturalLight {

  /// <summary>The engine's smoke, a rocket's or a thruster's, is painted at mid-day strength all night.
  /// Against a dark ground it reads as grey paint. Each puff's own tint is kept. The light it is given
  /// is what is actually here: the sun, the sky, the engine flames and the searchlights.</summary>
  [KSPAddon(KSPAddon.Startup.Flight, false)]
  public sealed class LitSmoke : MonoBehaviour {
    /// <summary>What tints the sources of the smoke just now — for the diagnostic: which light it is
    /// that reaches them, and what it leaves them at.</summary>
    public static string Report = "";

    private sealed class Puff {
      public ParticleSystemRenderer Shows;
      public Material Of;            // the material it was found with; a new one means it is looked at afresh
      public Color Its;
    }
    private readonly List<Puff> puffs = new List<Puff>();
    private readonly HashSet<int> known = new HashSet<int>();
    private MaterialPropertyBlock block;
    private float nextLook;
    private int tint;

    // how far the puff gets toward being lit: enough that a rocket's plume at night is plainly the
    // kind of smoke it is, not enough that it shines like a fire.
    private const float Day = 0.55f;

    private void Awake() {
      Daylight.Setup();
      tint = Shader.PropertyToID("_TintColor");
      block = new MaterialPropertyBlock();
    }

    /// <summary>Leaving the scene hands the puffs back to the engine's own tint.</summary>
    private void OnDestroy() {
      Back();
      Report = "";
    }

    /// <summary>The engine's tint, again — and the puff left out of our list.</summary>
    private void Back() {
      foreach (Puff p in puffs) {
        if (p.Shows != null) p.Shows.SetPropertyBlock(null);
      }
      puffs.Clear();
      known.Clear();
    }

    /// <summary>A smoke or plume material: an alpha-blended particle material with a tint of its own.
    /// The weather's clouds and the ocean are left out, and neither is exhaust.</summary>
    private static bool Smoke(Material m) {
      if (m == null || m.shader == null || !m.HasProperty("_TintColor")) return false;
      if (m.name.StartsWith("NaturalWeather")) return false;
      if (m.name.StartsWith("Natural Ocean")) return false;
      string shader = m.shader.name;
      return shader.Contains("Alpha Blended")
        && (shader.StartsWith("KSP/") || shader.StartsWith("Particles/")
          || shader.StartsWith("Legacy Shaders/Particles/") || shader.StartsWith("Mobile/Particles/"));
    }

    /// <summary>Finds the smoke. A scene has no list of it, since puffs come and go all the time.
    /// Each new one's own tint is noted once. A puff whose material has since changed is looked at afresh.</summary>
    private void Look() {
      puffs.RemoveAll(p => { bool changed = p.Shows != null && p.Shows.sharedMaterial != p.Of; if (changed) p.Shows.SetPropertyBlock(null); return changed || p.Shows == null; });
      known.Clear();
      foreach (Puff p in puffs) known.Add(p.Shows.GetInstanceID());
      ParticleSystemRenderer[] all = FindObjectsOfType<ParticleSystemRenderer>();
      for (int i = 0; i < all.Length; i++) {
        ParticleSystemRenderer r = all[i];
        if (r == null || known.Contains(r.GetInstanceID())) continue;
        Material m = r.sharedMaterial;
        if (!Smoke(m)) continue;
        puffs.Add(new Puff { Shows = r, Of = m, Its = m.GetColor(tint) });
        known.Add(r.GetInstanceID());
      }
    }

    private void LateUpdate() {
      if (!Daylight.On || Daylight.Smoke == null || !Daylight.Smoke || !Daylight.Near || MapView.MapIsEnabled) {
        if (puffs.Count > 0) Back();
        Report = "";
        return;
      }
      // looking for them is the one walk over every renderer in the scene that this costs, so not
      // every frame: a rocket's first stage burning out is half a second late into lamplight.
      if (Time.unscaledTime > nextLook) { nextLook = Time.unscaledTime + 0.5f; Look(); }
      if (puffs.Count == 0) { Report = ""; return; }

      // what is lighting them where they are: the sun and the sky, held below the day's strength
      Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
      Color full = (sun != null ? Daylight.Sunlight.linear * (sun.intensity * 0.6f) : Color.black) + Daylight.Around;
      float bright = 0.2126f * full.r + 0.7152f * full.g + 0.0722f * full.b;
      if (bright > Day) full *= Day / bright;
      float dark = 1f - Mathf.Clamp01(bright / Day);
      int count = 0;
      Color shown = Color.black;
      foreach (Puff p in puffs) {
        if (p.Shows == null || !p.Shows.enabled || !p.Shows.gameObject.activeInHierarchy) continue;
        Vector3 at = p.Shows.transform.position;
        Color light = full;
        foreach (EngineLamps.Flame f in EngineLamps.Flames) {
          float close = 1f - Mathf.Clamp01((f.At - at).magnitude / Mathf.Max(f.Reach, 1f));
          light += f.Light * (0.2f * close * close * dark);       // the flame lights the plume it stands in
        }
        foreach (Floodlights.Shining s in Floodlights.Lit) {
          light += Floodlights.LampColour.linear * (0.12f * s.On * dark * (1f - Mathf.Clamp01(((s.At - at).magnitude - 40f) / 80f)));
        }
        Color grey = new Color(Shown(light.r), Shown(light.g), Shown(light.b));
        Color own = new Color(p.Its.r * grey.r, p.Its.g * grey.g, p.Its.b * grey.b, p.Its.a);
        p.Shows.GetPropertyBlock(block);
        block.SetColor(tint, own);
        p.Shows.SetPropertyBlock(block);
        if (count == 0) shown = grey;
        count++;
      }
      Report = count > 0
        ? "Smoke takes " + Mathf.RoundToInt(100f * (0.2126f * shown.r + 0.7152f * shown.g + 0.0722f * shown.b)) + "% of the light of day (" + count + " sources of it)."
        : "";
    }

    /// <summary>A night's light as it is drawn: still what it is, but not past the lit side of a cloud.</summary>
    private static float Shown(float light) {
      return Mathf.Clamp(Mathf.Pow(Mathf.Max(light, 0f) / Day, 1f / 2.2f), 0.06f, 1.25f);
    }
  }


  /// <summary>The air between the camera and the far ground. Visibility comes down with the weather
  /// here: with cloud, with rain and snow, with dust. The ground ahead loses its sharpness and its
  /// colour the way it does in the air, and the haze thins out above the low cloud or the rain.
  /// The haze takes its colour from the sky and its glow towards the sun from the sunlight, which
  /// dust reddens.
  ///
  /// It is drawn by a command buffer on the near camera and on the far one, reading their depth.
  /// The shader is loaded the first time a veil is wanted.</summary>
  [KSPAddon(KSPAddon.Startup.Flight, false)]
  public sealed class WeatherVeil : MonoBehaviour {
    /// <summary>What the air between the camera and the ground is doing just now, for the diagnostic.</summary>
    public static string Report = "";
    private static Shader shader;
    private static bool tried;
    private static bool broken;
    private static string why = "";
    private Mesh sheet;
    private float lookedAt = -10f;
    private float shown;                              // how much of the veil is drawn just now
    private float sigma;                              // the extinction's own, before the switch: weather and dust
    private float top;                                // the metres above the ground at which this weather thins out
    private float soft;                               // the metres it thins out across
    private float dust;                               // how thick the dust in the air just now is: none, or fine, or choking
    private float snow;                              // how much snow is falling in the rain
    private Color dustColour = new Color(0.8f, 0.5f, 0.3f);   // the colour of the dust just now

    /// <summary>Two legs at the end of the world's queue, for the near range and the far one.</summary>
    private readonly OnCamera near = new OnCamera { When = CameraEvent.BeforeImageEffectsOpaque };
    private readonly OnCamera far = new OnCamera { When = CameraEvent.AfterEverything };
    private sealed class OnCamera {
      public Camera Cam;
      public UnityEngine.Rendering.CommandBuffer Commands;
      public Material Mat;
      public CameraEvent When;
      public bool AskedDepth;
    }
    private static void Load() {
      tried = true;
      shader = OwnShader.Load("veil.bundle", "NaturalLight/Veil", "the weather's veil", out why);
      Kit.Log("Natural Light", shader != null ? "has the weather's veil" : "no weather's veil: " + why);
    }

    private void Awake() {
      Daylight.Setup();
    }

    private void OnDestroy() {
      Detach(near);
      Detach(far);
      foreach (OnCamera on in new[] { near, far }) {
        if (on.Mat != null) Destroy(on.Mat);
        if (on.Commands != null) on.Commands.Release();
      }
      if (sheet != null) Destroy(sheet);
      Report = "";
    }

    /// <summary>Takes the veil off a camera's buffer.</summary>
    private static void Detach(OnCamera on) {
      if (on.Cam != null && on.Commands != null) {
        on.Cam.RemoveCommandBuffer(on.When, on.Commands);
        if (on.AskedDepth) on.Cam.depthTextureMode &= ~DepthTextureMode.Depth;
      }
      on.Cam = null;
      on.AskedDepth = false;
    }

    /// <summary>A camera by its name in the engine, or nothing if there is no enabled one of that name:
    /// a disabled camera runs none of its buffers.</summary>
    private static Camera Named(string name) {
      foreach (Camera c in Camera.allCameras) {
        if (c != null && c.name == name && c.isActiveAndEnabled) return c;
      }
      return null;
    }

    private void LateUpdate() {
      bool wanted = Daylight.On && Daylight.Veil != null && Daylight.Veil && Daylight.Near && !MapView.MapIsEnabled && !broken;
      Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
      // the body below, and whether its air scatters light at all — an airless body has no haze
      // worth laying over the ground
      CelestialBody home = FlightGlobals.currentMainBody;

      // how thick the air between here and the ground is, and why — looked up four times a second,
      // not every frame: the dust and cloud in the air move over kilometres. Only over a body with
      // an atmosphere.
      bool low = camera != null && home != null && home.GetAltitude(camera.transform.position) < top + 8f * soft + 2000f;
      if (wanted && camera != null && home != null && home.atmosphere && Time.realtimeSinceStartup - lookedAt > 0.25f) {
        lookedAt = Time.realtimeSinceStartup;
        try { Look(home, camera.transform.position); }
        catch (System.Exception e) { broken = true; sigma = 0f; Kit.Log("Natural Light", "the weather's veil stopped: " + e.Message); }
      }
      // how much of the veil there is to draw just now: fading in and out over two seconds, because
      // the weather beside you changed or you climbed out of it — not switched either way
      float target = (wanted && low && home.atmosphere && sigma > 0.00002f) ? 1f : 0f;
      shown = Mathf.MoveTowards(shown, target, 0.5f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));

      // the shader is loaded the first time a veil is wanted
      if (target > 0f && !tried) Load();
      if (shader == null || shown <= 0.001f || camera == null || home == null) {
        if (near.Cam != null || far.Cam != null) { Detach(near); Detach(far); }
        Report = wanted && target > 0f && shader == null && why.Length > 0
          ? "No veil of weather: " + why + "."
          : "";
        return;
      }
      if (sheet == null) sheet = OwnShader.Sheet();

      // the world's up at the camera, and the direction of the sun from it
      Vector3d look = camera.transform.position;
      double alt = home.GetAltitude(look);
      Vector3 up = ((Vector3)(look - home.position)).normalized;
      Vector3 toSun = Planetarium.fetch != null && Planetarium.fetch.Sun != null
        ? ((Vector3)(Planetarium.fetch.Sun.position - look)).normalized
        : up;
      Color own = Daylight.Around * (1.25f + 0.8f * snow);       // the sky's own, which a veil is made of; snow is whiter and brighter than the sky behind it
      Color ownGamma = new Color(
        Mathf.LinearToGammaSpace(Mathf.Max(0f, own.r)),
        Mathf.LinearToGammaSpace(Mathf.Max(0f, own.g)),
        Mathf.LinearToGammaSpace(Mathf.Max(0f, own.b)));
      // the sun's colour and strength, reddened by the dust in the air
      Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
      Color sunOut = sun != null ? Daylight.Sunlight * (sun.intensity * 0.33f) : Color.black;
      if (dust > 0.01f) sunOut = Color.Lerp(sunOut, sunOut * dustColour, Mathf.Clamp01(dust * 1.5f));
      float forward = Mathf.Lerp(Mathf.Lerp(0.8f, 0.6f, snow), 0.55f, Mathf.Clamp01(dust * 2f));

      Draw(near, Named("Camera 00"), false, up, toSun, alt, ownGamma, sunOut, forward);
      Draw(far, Named("Camera 01"), true, up, toSun, alt, ownGamma, sunOut, forward);
      // how far the ground is seen through the weather that is here
      // (3.912/v metres, the same 0.0001304 the extinction is built from)
      Report = "Weather in the air: seeing "
        + (sigma > 0f ? Far(3.912f / (sigma + 0.0001304f)) : "far")
        + (shown < 0.99f ? " (" + Mathf.RoundToInt(100f * shown) + "%)" : "")
        + ".";
    }

    private static string Far(float metres) {
      return metres >= 2000f
        ? (metres / 1000f).ToString("F0") + " km"
        : (Mathf.Round(metres / 10f) * 10f).ToString("F0") + " m";
    }

    /// <summary>One camera's half of the veil, drawn onto its target. <paramref name="forward"/> is
    /// how much the haze glows towards the sun.</summary>
    private void Draw(OnCamera on, Camera cam, bool sky, Vector3 up, Vector3 toSun, double alt, Color own, Color sun, float forward) {
      if (cam == null) { Detach(on); return; }

      if (on.Commands == null) {
        on.Commands = new UnityEngine.Rendering.CommandBuffer { name = "Natural Light: the weather's veil" };
        on.Mat = new Material(shader);
        on.Mat.SetVector("_VeilSheet", new Vector4(1f, 1f, 0.5f, 1f));   // the engine's pass is wound so (OwnShader.Sheet)
      }

      Transform t = cam.transform;
      // the normalized device depth back to the distance along the view ray, and the screen corner to
      // the world up: measured off the camera's own view, the way the colour pass rebuilds the world
      Matrix4x4 p = cam.projectionMatrix;
      on.Mat.SetVector("_VeilView", new Vector4(1f / p[0, 0], 1f / p[1, 1], p[0, 2] / p[0, 0], p[1, 2] / p[1, 1]));
      on.Mat.SetVector("_VeilUp", new Vector4(Vector3.Dot(up, t.right), Vector3.Dot(up, t.up), Vector3.Dot(up, t.forward), sky ? 1f : 0f));
      on.Mat.SetVector("_VeilAir", new Vector4(sigma * shown, top - (float)alt, soft, 60000f));
      on.Mat.SetVector("_VeilColour", new Vector4(own.r, own.g, own.b, SystemInfo.usesReversedZBuffer ? 1f : 0f));
      on.Mat.SetVector("_VeilSun", new Vector4(Vector3.Dot(toSun, t.right), Vector3.Dot(toSun, t.up), Vector3.Dot(toSun, t.forward), forward));
      on.Mat.SetVector("_VeilSunColour", new Vector4(sun.r, sun.g, sun.b, 0f));

      if (cam != on.Cam) {
        Detach(on);
        on.Commands.Clear();
        on.Commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        on.Commands.DrawMesh(sheet, Matrix4x4.identity, on.Mat, 0, 0);
        cam.AddCommandBuffer(on.When, on.Commands);
        on.Cam = cam;
      }
      if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0) {
        cam.depthTextureMode |= DepthTextureMode.Depth;
        on.AskedDepth = true;
      }
    }

    /// <summary>The weather where the camera is: how far is seen through it, where it thins out above
    /// the ground, and the dust and snow in it. Kept out of line (<c>NoInlining</c>).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Look(CelestialBody body, Vector3 camera) {
      sigma = 0f;
      snow = 0f;
      if (!Keystone.Weather.There) return;
      double lat = body.GetLatitude(camera, false);
      double lon = body.GetLongitude(camera, false);
      WeatherHere here = Keystone.Weather.At(body, lat, lon, Planetarium.GetUniversalTime());
      sigma = Mathf.Max(0f, 3.912f / Mathf.Max(here.Seeing, 30f) - 0.0001304f);
      double bedAlt = body.TerrainAltitude(lat, lon, true);
      if (body.ocean && bedAlt < 0d) bedAlt = 0d;
      float bed = (float)bedAlt;
      // how thick the dust in the air between us and the ground is
      dust = Mathf.Clamp01(here.Dust);

      // the low cloud that is here: a stratus slab ends the haze at its top
      if (here.Low.Kind == CloudKind.Stratus && here.Low.Cover > 0.05f) {
        top = Mathf.Max(bed + 20f, here.Low.Top);
        soft = Mathf.Max(15f, 0.25f * (top - bed));
      } else if (here.Low.Kind == CloudKind.Cumulonimbus && here.Low.Cover > 0.05f) {
        // a storm cloud: the haze reaches up to its top and thins out slowly on the way
        top = Mathf.Max(bed + 200f, here.Low.Top);
        soft = Mathf.Max(100f, 0.3f * (top - bed));
      } else if (here.Rain > 0.005f) {
        top = here.Low.Cover > 0.15f && here.Low.Base > bed + 50f ? here.Low.Base : bed + 1500f;
        soft = 200f;
        snow = Mathf.Clamp01(here.Snow);
      } else {
        top = bed + 1500f;
        soft = 800f;
      }

      // the dust's colour, only where there is dust to colour the light coming through it
      if (dust > 0.01f) dustColour = Daylight.DustColour(Daylight.GroundNow);
    }
  }
}
