/*
 * Draws a flat, camera-facing shaft of light along every spot light on a part with a ModuleLight,
 * for loaded craft near the flight camera. Each frame LateUpdate rescans for lamps once a
 * real-time second through Find, which builds a Beam per new lamp with Make and drops stale ones.
 * It then scales each shaft by the lamp's intensity, the weather's murk from Murk and a daylight
 * fade. It reshapes the meshes of shafts still bright enough and publishes a count in Report.
 */
using System.Collections.Generic;
using UnityEngine;
namespace NaturalLight {
  // "Beams of light in the air" on craft lamps. Stock flashlights throw an in-scene Spot light,
  // but nothing shows the beam itself in murky air. This draws a flat shaft along each lit
  // spot beam, as strong as the weather's murk.
  // Beams only: spot lights on parts with a ModuleLight.
  [KSPAddon(KSPAddon.Startup.Flight, false)]
  public sealed class CraftBeams : MonoBehaviour {
    private static readonly int tint        = Shader.PropertyToID("_TintColor");
    private readonly List<Beam> beams       = new List<Beam>();
    /// <summary>What it is doing, for the lantern-swing test panel.</summary>
    public static string Report = "";
    /// <summary>
    /// Segments along the beam; each of the Cuts + 1 cross-sections holds three vertices: left
    /// edge, centre line, right edge.
    /// </summary>
    const int Cuts = 10;
    /// <summary>
    /// One scratch buffer, refilled for each beam in turn just before it is given to that beam's
    /// mesh.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[(Cuts + 1) * 3];
    private float lookAt;
    /// <summary>
    /// Starting at -100 makes the first Murk call query the weather instead of returning the cached
    /// value.
    /// </summary>
    private float murkAt = -100f; private float murk;

    /// <summary>
    /// Holder, Mesh, Shows and Paint stay null when Make finds no shaft material; Drop and
    /// LateUpdate both allow for that.
    /// </summary>
    private sealed class Beam {
      public Light Lamp;
      public Part  Part;
      public GameObject Holder;
      public Mesh Mesh;
      public MeshRenderer Shows;
      public Material Paint;
    }

    private void OnDestroy() { foreach (Beam b in beams) Drop(b); beams.Clear(); }

    private static void Drop(Beam b) {
      if (b.Holder != null) Destroy(b.Holder);
      if (b.Mesh   != null) Destroy(b.Mesh);
      if (b.Paint  != null) Destroy(b.Paint);
    }

    // Found by scanning every loaded vessel near the camera, not by hooking the part modules.
    private void Find(Vector3 eye) {
      // Beams go beyond 700 but are only picked up within 500, so a craft near one threshold is
      // not added and dropped on alternate scans.
      beams.RemoveAll(b => {
        bool gone = b.Lamp == null || b.Part == null || b.Part.vessel == null || !b.Part.vessel.loaded
                 || (b.Part.transform.position - eye).sqrMagnitude > 700f * 700f;
        if (gone) Drop(b); return gone;
      });
      foreach (Vessel ves in FlightGlobals.VesselsLoaded) {
        if (ves == null || ves.parts == null || (ves.transform.position - eye).sqrMagnitude > 500f * 500f) continue;
        foreach (Part part in ves.parts) {
          if (part == null || part.FindModuleImplementing<ModuleLight>() == null) continue;
          foreach (Light l in part.GetComponentsInChildren<Light>(true)) {
            if (l == null || l.type != LightType.Spot) continue;
            bool known = false;
            // Linear search by lamp, so each Light gets at most one Beam.
            foreach (Beam b in beams) if (b.Lamp == l) { known = true; break; }
            if (!known) beams.Add(Make(l, part));
          }
        }
      }
    }

    private Beam Make(Light lamp, Part part) {
      Beam b = new Beam { Lamp = lamp, Part = part };
      // Without a shaft material the beam is still recorded, so the lamp is not retried on every
      // scan.
      Material src = Floodlights.Shaft(); if (src == null) return b;
      b.Holder = new GameObject("Natural Light lamp beam") { layer = 15 };
      b.Holder.transform.SetParent(lamp.transform, false);
      b.Mesh = new Mesh { name = "Natural Light lamp beam" }; b.Mesh.MarkDynamic();
      var uv = new Vector2[(Cuts + 1) * 3];
      var tris = new int[Cuts * 2 * 12];
      for (int i = 0; i <= Cuts; i++)
        for (int k = 0; k < 3; k++) uv[i * 3 + k] = new Vector2(k * 0.5f, Cut(i));
      int t = 0;
      // Each half-strip quad gets both windings, so the flat shaft shows from either side; 10
      // segments × 2 halves × 12 indices fills all 240 entries.
      for (int i = 0; i < Cuts; i++) for (int k = 0; k < 2; k++) {
        int a = i * 3 + k, c = a + 1, d = a + 3, e = a + 4;
        tris[t++] = a; tris[t++] = d; tris[t++] = c; tris[t++] = c; tris[t++] = d; tris[t++] = e;
        tris[t++] = a; tris[t++] = c; tris[t++] = d; tris[t++] = c; tris[t++] = e; tris[t++] = d;
      }
      b.Mesh.vertices = new Vector3[(Cuts + 1) * 3]; b.Mesh.uv = uv; b.Mesh.triangles = tris;
      b.Holder.AddComponent<MeshFilter>().sharedMesh = b.Mesh;
      b.Shows = b.Holder.AddComponent<MeshRenderer>();
      b.Paint = new Material(src);
      b.Shows.sharedMaterial = b.Paint;
      b.Shows.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      b.Shows.receiveShadows = false;
      b.Shows.enabled = false;
      return b;
    }

    // Squared spacing: denser along the beam nearer the lamp, where that part carries the shine.
    private static float Cut(int i) { float v = i / (float)Cuts; return v * v; }

    // The murk straight off Weather.At: maximum visibility, rain, snow. Queried at most
    // once a second however many beams are lit.
    private float Murk(Vector3 at) {
      // Time.time keeps the one-second cache tied to game time.
      if (Time.time - murkAt < 1f) return murk;
      murkAt = Time.time; murk = 0f;
      try {
        if (Keystone.Weather.There) {
          CelestialBody b = FlightGlobals.currentMainBody;
          if (b != null && b.atmosphere) {
            Keystone.WeatherHere w = Keystone.Weather.At(b, at);
            // Seeing is floored at 40, where 3.9 / 40 / 0.02 = 4.875 clamps to the 1.5 maximum; a
            // Seeing of 260 gives 0.75.
            float seeing = Mathf.Max(w.Seeing, 40f);
            murk = Mathf.Clamp(3.9f / seeing / 0.02f, 0f, 1.5f);
            // Rain can only raise the murk: full rain gives 0.9 with snow above 0.3 and 0.5
            // without.
            murk = Mathf.Max(murk, Mathf.Clamp01(w.Rain) * (w.Snow > 0.3f ? 0.9f : 0.5f));
          }
        }
      } catch (System.Exception) { }
      return murk;
    }

    private void LateUpdate() {
      Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
      // When switched off, in map view or with no camera, every shaft is hidden and no rescan
      // happens.
      if (!Daylight.On || Daylight.LampBeams == null || !Daylight.LampBeams || cam == null || MapView.MapIsEnabled) {
        foreach (Beam b in beams) if (b.Shows != null && b.Shows.enabled) b.Shows.enabled = false;
        Report = "";
        return;
      }
      Vector3 eye = cam.transform.position;
      if (Time.realtimeSinceStartup > lookAt) { lookAt = Time.realtimeSinceStartup + 1f; Find(eye); }
      CelestialBody body = FlightGlobals.currentMainBody;
      float fog = body != null && body.atmosphere && FlightGlobals.ActiveVessel != null
               && FlightGlobals.ActiveVessel.atmDensity > 0.05 ? Murk(eye) : 0f;
      // Nothing to see a lamp shine through by day.
      float day = 1f - 0.92f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f, 0.15f, Daylight.SunUp));
      int shown = 0;
      foreach (Beam b in beams) {
        if (b.Shows == null || b.Mesh == null) continue;
        Light l = b.Lamp;
        float lit = l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0.01f
          ? l.intensity * fog * day : 0f;
        if (lit < 0.01f) { if (b.Shows.enabled) b.Shows.enabled = false; continue; }

        // Locals in the holder's space: a beam pointing the right way along the right line
        // is all this needs.
        float range = Mathf.Clamp(l.range, 4f, 80f);
        float tan = Mathf.Tan(Mathf.Clamp(l.spotAngle, 5f, 150f) * 0.5f * Mathf.Deg2Rad);
        Transform h = b.Holder.transform;
        Vector3 view = h.InverseTransformPoint(eye);
        Vector3 ahead = Vector3.forward, tip = ahead * range;
        // The side direction is perpendicular to both the beam and the line from 30% of the way
        // along it to the eye, so the flat strip turns its face toward the camera.
        Vector3 side = Vector3.Cross(ahead, view - tip * 0.3f);
        // With the eye on the beam's axis the cross product vanishes and no width direction
        // exists, so the shaft is hidden for that frame.
        if (side.sqrMagnitude < 1e-6f) { if (b.Shows.enabled) b.Shows.enabled = false; continue; }
        side.Normalize();

        // Undo the holder's world scale so the shaft keeps its true length and width.
        float unscale = 1f / Mathf.Max(h.lossyScale.x, 0.0001f);
        for (int i = 0; i <= Cuts; i++) {
          float f = Cut(i);
          // Half-width is the cone's radius at that distance, never under 0.15, so the shaft does
          // not shrink to a point at the lamp.
          float half = Mathf.Max(0.15f, range * f * tan) * unscale;
          Vector3 at = tip * f * unscale;
          corners[i * 3]     = at - side * half;
          corners[i * 3 + 1] = at;
          corners[i * 3 + 2] = at + side * half;
        }
        b.Mesh.vertices = corners;
        b.Mesh.RecalculateBounds();

        Color c = l.color * Mathf.Clamp(0.35f * lit, 0f, 0.9f);
        // With lit 2 a white lamp gets 0.7, then halving gives RGB 0.35 with alpha 0.5.
        c.a = 1f; c *= 0.5f; c.a = 0.5f;
        b.Paint.SetColor(tint, c);
        if (!b.Shows.enabled) b.Shows.enabled = true;
        shown++;
      }
      // Fog can reach 1.5, so the percentage can read up to 150; with nothing shown the report is
      // empty.
      Report = shown > 0
        ? shown + " lamp beam" + (shown == 1 ? "" : "s") + " in the air ("
          + (100f * fog).ToString("F0") + "% of fog's murk)" : "";
    }
  }
}
