/*
 * Meters the camera's picture and turns the reading into an exposure, a dimming of the stars and a
 * colour grade. Hook puts a command buffer on the camera that copies the picture after transparent
 * objects and halves it down into a small texture. Update keeps that buffer last on the camera and
 * calls Read, which reads the small texture back and hands its pixels to Weigh. Weigh leaves
 * averages, the brightest parts and a glare share in fields, and LateUpdate eases the eye toward
 * an exposure worked out from them. When no film is in use, LightEye does a smaller version and
 * passes the exposure on only through a global shader value.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Keystone;

namespace NaturalLight
{
  // Reads how bright the picture is, where it is, and tells Film what to do about it.
  // One copy of the picture, a few times smaller, and its brightness averaged, every so often.
  [KSPAddon(KSPAddon.Startup.FlightEditorAndKSC, false)]
  public sealed class FilmLook : MonoBehaviour
  {
    /// <summary>
    /// Shader global that carries the eye's stops when no film applies them; it is written only
    /// through InLight's setter.
    /// </summary>
    static readonly int idDayEye = Shader.PropertyToID("_NaturalLightDayEye");
    /// <summary>
    /// The wanted average brightness, in linear terms. A view of 0.065 is a quarter of it, so two
    /// stops short, and opening asks for 2 × 0.6 = 1.2 stops.
    /// </summary>
    const float Middle = 0.26f;

    public static float Working;
    public static string Report = "";
    public static float InLight {
      get { return inLight; }
      // Every set also goes to the shader global, so the stored value and what shaders see never
      // differ.
      private set { inLight = value; Shader.SetGlobalFloat(idDayEye, value); }
    }
    static float inLight;
    /// <summary>
    /// orderLooked starts ten seconds back, so Update checks the buffer order on its first frame.
    /// </summary>
    float orderLooked = -10f, found = float.NaN, brighterSince = float.NaN;   // brighterSince: when the picture began to be brighter than the eye is at it, before the eye gives way
    /// <summary>
    /// Two different markers, so the two halves count as matched only after both have really come
    /// back with the same asking.
    /// </summary>
    long gotLower = -1, gotUpper = -2;
    public static float Opened;
    internal static Color starsWere; internal static bool starsKept;   // the way the tuning was before ours, restored when we are not running
    float view = float.NaN, stars = 1f;
    string lightEyeSaid = "";
    float filled, eye;
    static int badReadings;

    void Awake()
    {
      Daylight.Setup();
    }

    #region camera and grab
    Camera metered; CommandBuffer grab; static Shader cleaner; static bool lookedForCleaner;   // never say twice that the mask is missing
    Material clean; Mesh sheet;
    RenderTexture small; Texture2D read;
    int wide, high;
    static Vector4 mark = new Vector4(0f, 0f, 0f, 1f);
    /// <summary>
    /// Brightest top reading allowed before the eye must close while inside the cockpit; outside it
    /// is 0.35 in flight and 2.2 at the space centre.
    /// </summary>
    internal static float CockpitBears = 1.4f;

    static bool WholeFirst = false;
    static int recipe = 1;
    /// <summary>
    /// In the second recipe trim is added to a wide film's exposure, and colourAt1 is its colour at
    /// punch 1.
    /// </summary>
    static float trim = -0.3f, colourAt1 = 0.03f;

    void Unhook()
    {
      // The buffer is taken off the camera before it is released. Every field ends null, so a
      // second call does nothing more.
      if (metered != null && grab != null) { metered.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, grab); }
      if (grab != null) { grab.Release(); }
      if (small != null) { small.Release(); Destroy(small); }
      if (read != null) { Destroy(read); }
      metered = null; grab = null; small = null; read = null;
      if (clean != null) { Destroy(clean); } if (sheet != null) { Destroy(sheet); } clean = null; sheet = null;
      if (lower != null) { lower.Free(); }
      if (upper != null) { upper.Free(); }
      lower = upper = null;
    }

    void Hook(Camera cam)
    {
      // Starting from Unhook means a camera change or resize never leaves the old buffer on the
      // old camera.
      Unhook();
      metered = cam; wide = cam.pixelWidth; high = cam.pixelHeight;
      grab = new CommandBuffer { name = "Natural Light: how bright the view is" };

      // grab: one copy of the picture (WholeFirst), then the copies get smaller, each by half; the small one is the picture.
      if (!lookedForCleaner)
      {
        // Set before loading, so a failed load is neither retried nor logged again for the rest of
        // the run.
        lookedForCleaner = true;
        cleaner = OwnShader.Load("clean.bundle", "NaturalLight/Clean", "blacking out pixels that are not numbers", out string what);
        if (cleaner == null) { Kit.Log("Natural Light", "pixels that are not numbers are left to the film: " + what); }
      }
      // The clean pass is built only for a camera that keeps more than white. Otherwise the chain
      // is the plain halving.
      if (cleaner != null && cam.allowHDR)
      {
        clean = new Material(cleaner);
        clean.SetVector("_CleanSheet", new Vector4(1f, 1f, 0.5f, 1f));
        clean.SetVector("_CleanMark", mark);
        sheet = OwnShader.Sheet();
      }
      // At 1920×1080 the copies are 960×540, 480×270, 240×135 and 120×67, and the small texture
      // ends at 60×33.
      int w = Mathf.Max(1, wide / 2), h = Mathf.Max(1, high / 2);
      int n = 0;
      int prev = -1;
      RenderTargetIdentifier src = BuiltinRenderTextureType.CameraTarget;
      int whole = -1;
      if (WholeFirst)
      {
        whole = Shader.PropertyToID("_NaturalLightViewWhole");
        grab.GetTemporaryRT(whole, wide, high, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
        grab.Blit(BuiltinRenderTextureType.CameraTarget, whole);
        src = whole;
      }
      // Halving stops once the size is within 96×54. A picture already that small gets no
      // temporaries and goes straight into small.
      while (w > 96 || h > 54)
      {
        int cur = Shader.PropertyToID("_NaturalLightView" + (n++));
        grab.GetTemporaryRT(cur, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
        grab.Blit(src, cur);
        if (n == 1 && clean != null)
        {
          // The first copy: where the picture came to nothing that had any numbers in it, put a nearly zero one in. Every copy after it is of this one.
          grab.SetGlobalTexture("_CleanScene", cur);
          // The cleaned first copy is drawn back over the camera's own target, so the scene keeps
          // the repaired pixels, not only the meter.
          grab.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
          grab.DrawMesh(sheet, Matrix4x4.identity, clean, 0, 0);
          grab.Blit(BuiltinRenderTextureType.CameraTarget, cur);
        }
        // Each step frees the copy before it, so at most two temporaries are held at once. The
        // whole-size copy is freed after the first halving.
        if (prev != -1) { grab.ReleaseTemporaryRT(prev); } else if (whole != -1) { grab.ReleaseTemporaryRT(whole); whole = -1; }
        src = cur; prev = cur;
        w = Mathf.Max(1, w / 2); h = Mathf.Max(1, h / 2);
      }
      // Unlike the temporaries, small outlives the buffer, because it is the texture read back
      // later.
      small = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBHalf) { filterMode = FilterMode.Bilinear, name = "Natural Light: the view, small" };
      small.Create();
      grab.Blit(src, small);
      if (prev != -1) { grab.ReleaseTemporaryRT(prev); }
      if (whole != -1) { grab.ReleaseTemporaryRT(whole); }
      cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, grab);
      // Linear and RGBAHalf, like small, so ReadPixels copies the values unchanged.
      read = new Texture2D(w, h, TextureFormat.RGBAHalf, false, true);
      // Post-processing history is reset after the clean pass is added, so frames made before it
      // are not carried into the new ones.
      if (clean != null) { Forget(cam); }
    }

    static void Forget(Camera cam)
    {
      // The layer is found by type name and ResetHistory is called by reflection. Any failure is
      // swallowed, and a camera without the layer is left as it is.
      try
      { foreach (Component c in cam.GetComponents<Component>())
        { if (c != null && c.GetType().Name == "PostProcessLayer") { var m = c.GetType().GetMethod("ResetHistory", Type.EmptyTypes); if (m != null) { m.Invoke(c, null); } } } }
      catch (Exception) { }
    }

    static Camera Last()
    {
      // In IVA or internal mode, the internal camera is chosen when it is active. Otherwise the
      // camera named "Camera 00" is looked up, and null comes back when neither is found.
      var cm = CameraManager.Instance;
      if (cm != null && (cm.currentCameraMode == CameraManager.CameraMode.IVA || cm.currentCameraMode == CameraManager.CameraMode.Internal))
      {
        var ic = InternalCamera.Instance;
        Camera inside = ic != null ? ic.GetComponent<Camera>() : null;
        if (inside != null && inside.isActiveAndEnabled) { return inside; }
      }
      Camera main = Names.CameraNamed("Camera 00", true);
      if (main != null) { return main; }
      return null;
    }

    static bool InCockpit(Camera cam)
    { return cam != null && InternalCamera.Instance != null && cam.gameObject == InternalCamera.Instance.gameObject; }
    #endregion

    #region reading it back
    bool Wanted {
      // Daylight.Filmed is a nullable flag, so null counts as not filmed. The map view never
      // meters.
      get { return Daylight.On && Daylight.Filmed != null && (bool)Daylight.Filmed && Daylight.Near && !MapView.MapIsEnabled; }
    }

    void Read()
    {
      // Nothing is read before Hook has made and created the small texture.
      if (small == null || read == null || !small.IsCreated()) { return; }

      // Without asynchronous readback, ReadLater takes over whenever it can. ReadPixels is used
      // only when it returns false.
      if (!SystemInfo.supportsAsyncGPUReadback && ReadLater()) { return; }
      if (Time.unscaledTime < nextRead) { return; }
      if (SystemInfo.supportsAsyncGPUReadback)
      {
        // A new asking every 0.12 s at most. With one already out, the slot passes and nothing
        // queues up.
        nextRead = Time.unscaledTime + 0.12f;
        if (!asking)
        {
          asking = true;
          int w = small.width, h = small.height;
          AsyncGPUReadback.Request(small, 0, TextureFormat.RGBAHalf, got => {
            asking = false;
            // this == null is Unity's test for a destroyed component, since the answer can arrive
            // after OnDestroy.
            if (got.hasError || this == null) { return; }
            try
            {
              var data = got.GetData<ushort>(0);                // 16-bit halves, four per pixel
              // A short answer, such as one made before a resize, is dropped rather than read past
              // its end.
              if (data.Length < w * h * 4) { return; }
              if (dots == null || dots.Length != w * h) { dots = new Color[w * h]; }
              for (int i = 0; i < w * h; i++) { dots[i] = new Color(Mathf.HalfToFloat(data[i * 4]), Mathf.HalfToFloat(data[i * 4 + 1]), Mathf.HalfToFloat(data[i * 4 + 2]), 1f); }
              Weigh(dots, w, h);
            } catch (Exception) { }
          });
        }
      }
      else
      {
        nextRead = Time.unscaledTime + 0.3f;
        try { RenderTexture was = RenderTexture.active; RenderTexture.active = small; read.ReadPixels(new Rect(0, 0, small.width, small.height), 0, 0, false); RenderTexture.active = was; Weigh(read.GetPixels(), small.width, small.height); }
        catch (Exception) { }
      }
    }

    Readback lower, upper;
    static bool readLater;
    int readW, readH;
    long pairs;
    float[] lowerDots, upperDots;
    bool asking;

    // Without asynchronous readback: the picture in two halves, asked for every so often, and weighed once both halves of the same asking are back.
    bool ReadLater()
    {
      // The lower half takes the extra row of an odd height: 33 rows split as 17 and 16.
      int w = small.width, h = small.height, h0 = (h + 1) / 2;
      if (lower == null || readW != w || readH != h)
      { lower?.Free(); upper?.Free(); lower = new Readback(w, h0, true); upper = new Readback(w, h - h0, true); readW = w; readH = h; gotLower = -1; gotUpper = -2; }
      // If either reader cannot work later, the caller falls back to ReadPixels.
      if (!lower.Later || !upper.Later) { readLater = false; return false; }
      readLater = true;
      if (lower.Take(out object got) && got is long lowerPair) { gotLower = lowerPair; Floats(lower.Bytes, w * h0, ref lowerDots); }
      if (upper.Take(out got) && got is long upperPair) { gotUpper = upperPair; Floats(upper.Bytes, w * (h - h0), ref upperDots); }
      // Only halves from the same asking are joined, so the weighed picture is never half old and
      // half new.
      if (gotLower == gotUpper)
      {
        if (dots == null || dots.Length != w * h) { dots = new Color[w * h]; }
        for (int i = 0; i < w * h0; i++) { dots[i] = new Color(lowerDots[i * 4], lowerDots[i * 4 + 1], lowerDots[i * 4 + 2], 1f); }
        for (int i = 0; i < w * (h - h0); i++) { dots[w * h0 + i] = new Color(upperDots[i * 4], upperDots[i * 4 + 1], upperDots[i * 4 + 2], 1f); }
        Weigh(dots, w, h);
        gotLower = -1; gotUpper = -2;
      }
      // A new pair is asked for on the same 0.12 s timer, with pairs numbering it.
      if (Time.unscaledTime >= nextRead)
      {
        nextRead = Time.unscaledTime + 0.12f;
        pairs++;
        lower.Ask(small, 0, 0, w, h0, pairs);
        upper.Ask(small, 0, h0, w, h - h0, pairs);
      }
      return true;
    }

    // The bytes read back, copied into the numbers Weigh is given; a buffer of the wrong size is dropped and started again.
    static void Floats(byte[] bytes, int pixels, ref float[] into)
    {
      // Sixteen bytes are counted per pixel, four 32-bit floats. Math.Min keeps a short byte array
      // from being read past its end.
      if (into == null || into.Length != pixels * 4) { into = new float[pixels * 4]; }
      Buffer.BlockCopy(bytes, 0, into, 0, Math.Min(bytes.Length, pixels * 16));
    }

    float[] lights, away;
    Color[] dots;
    Vector3 sunIn;
    float top, topAway, glaring, middling;

    /// <summary>
    /// Fills view, found, filled, top, topAway, glaring and middling. LateUpdate and LightEye read
    /// them later, not in this call.
    /// </summary>
    void Weigh(Color[] dots, int w, int h)
    {
      if (lights == null || lights.Length != w * h) { lights = new float[w * h]; away = new float[w * h]; }
      double sum = 0, weight = 0, all = 0, soFar = 0;
      int a = 0;
      float aspect = (float)w / h;
      for (int y = 0; y < h; y++)
      {
        for (int x = 0; x < w; x++)
        {
          Color px = dots[x + y * w];
          // Rec. 709 luminance weights. Negative results are clamped to zero.
          float here = Mathf.Max(0f, 0.2126f * px.r + 0.7152f * px.g + 0.0722f * px.b);
          if (float.IsNaN(here) || float.IsInfinity(here)) { lights[x + y * w] = 0f; continue; }
          // Capped at 8, then raised to 2.2, so 0.5 becomes about 0.22.
          float light = Mathf.Pow(Mathf.Min(here, 8f), 2.2f);
          lights[x + y * w] = light;
          float sx = ((x + 0.5f) / w - sunIn.x) * aspect, sy = (y + 0.5f) / h - sunIn.y;   // round pixels, even in a wide view
          // The sun's patch has a radius of an eighth of the picture height, round after the
          // aspect fix. A sun behind the camera (z ≤ 0) excludes nothing.
          if (sunIn.z <= 0f || sx * sx + sy * sy > 1f / 64f) { away[a++] = light; }
          float u = (x + 0.5f) / w * 2f - 1f, v = (y + 0.5f) / h * 2f - 1f;
          // The weight is 1 at the centre and falls to 0.45 at the edges and corners, so the
          // middle counts more than twice as much.
          float centred = 1f - 0.55f * Mathf.Min(1f, u * u + v * v);
          // The square roots are averaged and the result squared, so a few very bright pixels pull
          // view up less than a plain mean would.
          all += centred; double sq = Math.Sqrt(light); soFar += centred * sq;
          // Near-black pixels still count toward view but are left out of found and filled.
          if (light < 2e-05f) { continue; }
          sum += centred * sq; weight += centred;
        }
      }
      filled = all > 0 ? (float)(weight / all) : 0f;
      if (all > 0) { double m = soFar / all; view = (float)(m * m); }
      found = weight > 0 ? (float)(sum / weight * (sum / weight)) : 0f;
      // The sort is in place, so lights is in brightness order from here on, not pixel order.
      Array.Sort(lights);
      middling = lights[lights.Length / 2];
      // The top is the mean of the brightest 1/300 of pixels, at least four: six of 60×33's 1980.
      int n = Mathf.Max(4, lights.Length / 300);
      double t = 0; for (int i = lights.Length - n; i < lights.Length; i++) { t += lights[i]; }
      top = (float)(t / n);
      // Away from the sun, the same top, on the same pixels' worth.
      Array.Sort(away, 0, a); t = 0; int nAway = Mathf.Min(n, a); for (int i = a - nAway; i < a; i++) { t += away[i]; }
      topAway = nAway > 0 ? (float)(t / nAway) : 0f;
      // The glare: walking down from the top and counting is how few pixels that is.
      int over = 0; for (int i = a - 1; i >= 0 && away[i] > 2.4f; i--) { over++; }
      glaring = a > 0 ? (float)over / a : 0f;
    }
    #endregion

    #region the eye
    /// <summary>
    /// The game's own star colour is saved once in starsWere. stars then scales from the minimum
    /// colour up to it.
    /// </summary>
    void Stars(float wanted, bool atOnce = false)
    {
      var galaxy = GalaxyCubeControl.Instance;
      if (galaxy == null) { return; }
      if (!starsKept) { starsWere = galaxy.maxGalaxyColor; starsKept = true; }
      // Dimming runs at 1.6 per second and brightening at 0.35. Frame time is capped at 0.1 s, so
      // a hitch moves at most 0.16.
      stars = atOnce ? wanted : Mathf.MoveTowards(stars, wanted, (wanted < stars ? 1.6f : 0.35f) * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
      galaxy.maxGalaxyColor = Color.Lerp(galaxy.minGalaxyColor, starsWere, Mathf.Clamp01(stars));
    }

    bool LightEye()
    {
      float setting = Daylight.Eye != null ? (float)Daylight.Eye : 1f;
      if (!Daylight.On || !Daylight.Near || setting <= 0f) { InLight = 0f; return false; }   // not under a star, or the eye is turned off in the lighting's own settings
      // In the map view the eye and its state are cleared, but true is returned so the buffer
      // stays hooked.
      if (MapView.MapIsEnabled) { eye = 0f; InLight = 0f; view = float.NaN; brighterSince = float.NaN; return true; }
      Camera cam = Last();
      if (cam != null && (cam != metered || cam.pixelWidth != wide || cam.pixelHeight != high)) { Hook(cam); }
      sunIn = Vector3.zero;
      float want = 0f;
      float now = float.NaN;
      // The picture already carries this eye, so dividing by 2^eye gives what it was before. The
      // eye only opens here, up to the weather term and the maximum.
      if (!float.IsNaN(view)) { now = view / Mathf.Pow(2f, eye); float back = Mathf.Max(0f, Mathf.Log(Middle / Mathf.Max(now, 1e-6f), 2f)) * 0.6f * setting; want = Mathf.Min(Mathf.Min(0.6f * Daylight.Clouded * setting, back), Daylight.Of(Daylight.EyeMost, 3.2f) * Mathf.Min(setting, 1.25f)); }
      // Broken answers (the picture is not readable, NaN): the current reading is kept.
      if (float.IsNaN(want) || float.IsInfinity(want)) { want = float.IsNaN(eye) || float.IsInfinity(eye) ? 0f : eye; badReadings++; }

      // The eye closes only after the picture has stayed brighter for 0.6 s. Brief flashes hold it
      // where it is.
      if (want < eye) { if (float.IsNaN(brighterSince)) { brighterSince = Time.unscaledTime; } if (Time.unscaledTime - brighterSince < 0.6f) { want = eye; } }
      else { brighterSince = float.NaN; }
      float speed = want < eye ? Daylight.Of(Daylight.EyeCloses, 3f) : Daylight.Of(Daylight.EyeOpens, 0.45f);
      eye = Mathf.MoveTowards(eye, want, speed * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
      if (float.IsNaN(eye) || float.IsInfinity(eye)) { eye = 0f; badReadings++; }
      InLight = eye;
      lightEyeSaid = "The eye in the light" + (float.IsNaN(view) ? "."
          : ": the view " + Mathf.LinearToGammaSpace(view).ToString("F2") + " bright (" + Mathf.LinearToGammaSpace(now).ToString("F2") + " before the eye), " + Daylight.Clouded.ToString("F1") + " stops lost to the weather; the light +" + eye.ToString("F1") + " stops.");
      return true;
    }

    float nextRead;
    void Update()
    {
      // Once a second the buffer is moved back to the end if other buffers were added after it, so
      // it meters the finished picture.
      if (metered != null && grab != null && Time.unscaledTime - orderLooked > 1f) { orderLooked = Time.unscaledTime; var all = metered.GetCommandBuffers(CameraEvent.AfterForwardAlpha); if (all.Length > 0 && all[all.Length - 1] != grab) { metered.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, grab); metered.AddCommandBuffer(CameraEvent.AfterForwardAlpha, grab); } }
      if (metered != null && (Daylight.Eye == null || (float)Daylight.Eye > 0f)) { Read(); }
    }

    void LateUpdate()
    {
      IFilm film = Wanted ? Film.Best : null;
      // Working eases between 0 and 1 at two per second, reaching 1 only while a wide film is in
      // use.
      Working = Mathf.MoveTowards(Working, film != null && film.Wide ? 1f : 0f, 2f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
      if (film == null)
      {
        string why = Wanted ? "Film look: " + Film.WhyNot : "";
        Opened = 0f;
        Stars(1f, true);
        if (LightEye()) { Report = (why.Length > 0 ? why + " " : "") + lightEyeSaid; return; }
        if (metered != null) { Unhook(); }
        Report = why;
        if (!Wanted) { found = float.NaN; view = float.NaN; eye = 0f; }
        return;
      }
      // With a film in use, the exposure goes through the grade, so the shader's own eye is zeroed
      // to avoid applying it twice.
      InLight = 0f;
      float setting = Daylight.Eye != null ? (float)Daylight.Eye : 1f;
      Camera cam = Last();
      if (setting <= 0f) { found = float.NaN; view = float.NaN; }
      if (setting <= 0f && cleaner == null && lookedForCleaner) { if (metered != null) { Unhook(); } }
      else if (cam != null && (cam != metered || cam.pixelWidth != wide || cam.pixelHeight != high || (clean != null) != (cleaner != null && cam.allowHDR))) { Hook(cam); }

      // Where the sun is in the picture, so that its own patch can be kept out of the glare.
      sunIn = Vector3.zero;
      if (cam != null && Daylight.Near && Planetarium.fetch != null && Planetarium.fetch.Sun != null)
      {
        Vector3 toSun = ((Vector3)(Planetarium.fetch.Sun.position - Daylight.Here)).normalized;
        // In the cockpit the sun's direction is turned into internal space before it is projected,
        // as that camera sees it.
        if (InCockpit(cam) && InternalSpace.Instance != null && FlightGlobals.ActiveVessel != null) { toSun = Quaternion.Inverse(InternalSpace.InternalToWorld(Quaternion.identity)) * toSun; }
        sunIn = cam.WorldToViewportPoint(cam.transform.position + toSun * 1000f);
      }

      float want = 0f;
      if (!float.IsNaN(view) && setting > 0f)
      {
        float back = Mathf.Max(0f, Mathf.Log(Middle / Mathf.Max(view, 1e-6f), 2f)) * 0.6f * setting;
        float open = back;
        // Opening is held back so the top stays under its limit: a top of 1.4 outside allows
        // log2(0.35/1.4) = −2 stops, so shut is used.
        open = Mathf.Min(open, Mathf.Log((!HighLogic.LoadedSceneIsFlight ? 2.2f : InCockpit(metered) ? CockpitBears : 0.35f) / Mathf.Max(top, 1e-6f), 2f));
        open = Mathf.Clamp(open, 0f, Daylight.Of(Daylight.EyeMost, 3.2f) * Mathf.Min(setting, 1.25f));
        // Shutting takes 65% of the stops by which found is over Middle. Glare away from the sun
        // can shut more, in full once 4% of pixels glare.
        float shut = found > Middle ? Mathf.Log(Middle / found, 2f) * 0.65f * setting : 0f;
        if (topAway > 2.4f) { shut = Mathf.Min(shut, Mathf.Log(2.4f / topAway, 2f) * Mathf.Min(setting, 1f) * Mathf.Clamp01(glaring / 0.04f)); }
        float lit = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.002f, 0.02f, middling));
        // A dark middle pixel allows at most 0.6 stops of shutting; a lit one (0.02 and above)
        // allows up to 2.5.
        shut = Mathf.Max(shut, Mathf.Lerp(-0.6f, -2.5f, lit));
        want = open > 0f ? open : shut;
        // Whatever is chosen, the eye opens at least enough to make up the weather's lost light,
        // up to 3.2 stops.
        want = Mathf.Max(want, Mathf.Min(Mathf.Min(0.6f * Daylight.Clouded * setting, back), 3.2f * Mathf.Min(setting, 1.25f)));
      }
      if (float.IsNaN(want) || float.IsInfinity(want)) { want = float.IsNaN(eye) || float.IsInfinity(eye) ? 0f : eye; badReadings++; }

      if (want < eye) { if (float.IsNaN(brighterSince)) { brighterSince = Time.unscaledTime; } if (Time.unscaledTime - brighterSince < 0.6f) { want = eye; } }
      else { brighterSince = float.NaN; }
      float speed = want < eye ? Daylight.Of(Daylight.EyeCloses, 3f) : Daylight.Of(Daylight.EyeOpens, 0.45f);
      eye = Mathf.MoveTowards(eye, want, speed * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
      if (float.IsNaN(eye) || float.IsInfinity(eye)) { eye = 0f; badReadings++; }
      Opened = eye;
      // A top of 0.56 with the eye fully on gives (0.14/0.56)^0.9 ≈ 0.29, so the stars dim to
      // about 29%.
      Stars(!float.IsNaN(view) && setting > 0f ? Mathf.Lerp(1f, Mathf.Pow(0.14f / Mathf.Max(top, 0.14f), 0.9f), Mathf.Clamp01(setting)) : 1f);
      Grade g = Look(film, eye, Daylight.Air);
      Film.Ask("Natural Light", g);
      Report = "Film look by " + film.Name + (film.Wide ? "" : " (the game is not keeping more than white in its picture: switch \"hdr\" on in the TUFX profile for the film curve and the glow to have anything to work on)")
        + (float.IsNaN(view) ? "."
          : ": the view " + Mathf.LinearToGammaSpace(view).ToString("F2") + " bright (" + Mathf.RoundToInt(100f * filled).ToString() + "% of it not black, its brightest part " + Mathf.LinearToGammaSpace(top).ToString("F2")
            + (sunIn.z > 0f && topAway < top * 0.98f ? ", " + Mathf.LinearToGammaSpace(topAway).ToString("F2") + " but for the sun" : "")
            + "); the eye " + (eye >= 0f ? "+" : "") + eye.ToString("F1") + " stops"
            + (stars < 0.97f ? ", the stars at " + Mathf.RoundToInt(100f * stars).ToString() + "%" : "") + ".");
    }
    #endregion

    #region the look of the film
    internal static Keystone.Grade Look(Keystone.IFilm film, float eye, float air)
    {
      // Each setting is nullable, and an unset one counts as 1.
      float punch = Daylight.Punch != null ? (float)Daylight.Punch : 1f;
      float gleam = Daylight.Glow != null ? (float)Daylight.Glow : 1f;
      float soft = Daylight.Creases != null ? (float)Daylight.Creases : 1f;
      float mark = Daylight.Marks != null ? (float)Daylight.Marks : 1f;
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
        // While recipe is 1 this branch is taken. A wide film starts 0.2 + trim = −0.1 stops from
        // the eye.
        g.exposure = (film.Wide ? 0.2f + trim : 0f) + eye;
        g.contrast = 0.19f * punch;
        g.colour = colourAt1 * Mathf.Clamp01(punch) + 0.12f * Mathf.Max(0f, punch - 1f);
        g.warmth = 0.01f * punch;
        g.bright = Color.Lerp(Color.white, new Color(1.01f, 1f, 0.988f), Mathf.Clamp01(punch) * (0.4f + 0.6f * air));
        g.glowTint = new Color(1f, 0.985f, 0.96f);
      }
      g.glow = 0.85f * gleam;
      // The glow threshold follows the exposure: at +1 stop it starts at 0.5.
      g.glowFrom = Mathf.Pow(2f, -g.exposure);
      g.glowWide = 7.5f;
      g.nooks = 0.62f * soft;
      g.corners = 0.42f * mark;
      g.fringe = 0.3f * mark;
      // Grain starts at 0.8 stops of eye and reaches 0.12 at 3.2 stops: an eye of 2 gives 0.06.
      g.grain = Mathf.Clamp01((eye - 0.8f) / 2.4f) * 0.12f * (Daylight.Grain != null ? (float)Daylight.Grain : 1f);
      return g;
    }
    #endregion

    void OnDestroy()
    {
      // The stars go straight back to the saved colour, and the shader eye to zero, when the addon
      // is destroyed.
      Stars(1f, true);
      Unhook();
      Report = ""; InLight = 0f;
    }
  }
}
