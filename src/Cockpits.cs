/*
 * Finds where light enters each kind of cockpit interior, and uses that to light every cockpit of
 * the active vessel. Look runs at most once a second. For each new interior kind it copies the
 * geometry on the game's thread, then queues one background job at a time; Work and Find cast rays
 * from the seats' eyes through a grid of triangles and fill in an Openings. Once Done and Found
 * are set, Place adds spot lamps to that model. Each frame, Probe calls Make on every placed
 * cockpit, which samples the outside light in the open directions to build the cockpit's ambient
 * probe and set its lamps' colour and brightness. Forget destroys the lamps and clears everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalLight {
  // The light that comes into a cockpit through its windows.
  //
  // For each kind of cockpit the surfaces of its interior model are gathered once, on the
  // game's thread, into one triangle list, and rays are thrown from every seat's eyes on a
  // thread of its own.  The rays that hit nothing are the directions light comes in from;
  // the bunches of them are the windows.  The light outside in those directions is what the
  // cockpit's probe is made of, and a lamp is put at each window, as bright and of the colour
  // of what it lets in.
  internal static class Cockpits {
    // The rays thrown from each eye, on a Fibonacci spiral over the sphere.
    const int Rays = 2048;
    /// <summary>
    /// Scales the sun's share of the probe in Make, where it is divided by 0.6.
    /// </summary>
    const float Thrown = 0.4f;
    // The windows a cockpit gets a lamp each of, at most.
    const int MostWindows = 4;
    /// <summary>
    /// Two directions count as neighbours when their dot product is above this, the cosine of 8°,
    /// about 0.990.
    /// </summary>
    static readonly float Together = Mathf.Cos(8f * Mathf.Deg2Rad);
    /// <summary>
    /// Keyed by internalName, so every model of one kind shares one Openings and its rays are cast
    /// only once.
    /// </summary>
    static readonly Dictionary<string, Openings> kinds = new Dictionary<string, Openings>();
    /// <summary>
    /// Keyed by model instance; destroyed models compare equal to null and are pruned in Look.
    /// </summary>
    static readonly Dictionary<InternalModel, Placed> placed = new Dictionary<InternalModel, Placed>();
    /// <summary>
    /// A scratch list, reused each Look, so entries are not removed from placed while it is being
    /// enumerated.
    /// </summary>
    static readonly List<InternalModel> gone = new List<InternalModel>();
    /// <summary>
    /// Starts far in the past so the first Look is not held back by the once-a-second limit.
    /// </summary>
    static float lookedAt = -10f;
    /// <summary>
    /// True while a pool thread is casting rays; it is set false on that thread, hence volatile. It
    /// keeps at most one job queued.
    /// </summary>
    static volatile bool working = false;
    /// <summary>
    /// The frame Make last ran on, so several cameras in one frame share one update.
    /// </summary>
    static int madeAt = -1;
    static bool lampsOn = false;
    /// <summary>
    /// Lamps are found by this name so Place can destroy ones already under a model.
    /// </summary>
    const string LampName = "Natural Light: the light in at a window";
    internal static float LampGain = 1f;
    static readonly float[] rgb = new float[3];
    // What a cockpit's kind's geometry says (worked out once, on a thread of its own).
    //
    // Done is set last, by the thread: once it is set the rest of it does not change.
    sealed class Openings {
      public volatile bool Done;        // Done with it (found, or given up on)
      public bool Found;                // it could be worked out
      public Vector3[] Ways = new Vector3[0]; // the directions things are lit from
      public float[] Weights = new float[0];  // each one's share of the sphere, in sr
      public float Open;                // of the 4pi sr of the sphere, how much gets in
      public float Size;                // how far the walls of the cabin are off
      public Window[] Windows = new Window[0]; // the main openings, biggest first
      public double Gathered;           // how many milliseconds it took to copy the geometry on the game's thread
      public string Said = "being looked at"; // what was said about it
    }
    // An opening: where it is, which way it looks, and how much there is of it
    sealed class Window {
      public Vector3 At, Out;         // where it is, and the way it looks, in the cockpit's own place
      public float Area, Seen;        // its area, and how much of the view it takes up (sr)
      /// <summary>
      /// Indices into Openings.Ways and Weights, which are also indices into Placed.Seen.
      /// </summary>
      public List<int> Ways = new List<int>(); // the open directions it lets light in at
    }
    // The geometry handed to the thread.
    sealed class Job {
      /// <summary>
      /// Nine floats per triangle: corner x,y,z, then edge one, then edge two, as Hit reads them.
      /// </summary>
      public float[] Tri;             // each triangle as a corner and its two edges
      public Vector3[] Eyes;
      public Openings Out;
      /// <summary>
      /// How many meshes were left out because they could not be read; only reported.
      /// </summary>
      public int Unreadable;
    }
    // A cockpit in the craft, with what its windows let in.
    sealed class Placed {
      public InternalModel Model;
      public Openings Found;
      /// <summary>
      /// The open directions turned into the interior's world space when placed.
      /// </summary>
      public Vector3[] Ways;
      /// <summary>
      /// Ways rotated again each frame in Make into flight world space, for sampling the outside
      /// harmonics.
      /// </summary>
      public Vector3[] Out;
      /// <summary>
      /// The outside colour in each direction of Out, written by Evaluate.
      /// </summary>
      public Color[] Seen;
      /// <summary>
      /// World bounds of all the model's renderers; For uses it to tell which cockpit holds the
      /// camera.
      /// </summary>
      public Bounds Where;
      /// <summary>
      /// The weight-averaged open direction in interior world space, or zero where the directions
      /// cancel.
      /// </summary>
      public Vector3 Facing;
      public SphericalHarmonicsL2 Probe;
      public Color Came;
      public float SunIn;
      /// <summary>
      /// One lamp per entry of Found.Windows, in the same order.
      /// </summary>
      public Light[] Lamps = new Light[0];
    }

    internal static void Look() {
      // Throttled by real time, so pausing the game does not stop it.
      if (Time.realtimeSinceStartup - lookedAt < 1f) return;
      lookedAt = Time.realtimeSinceStartup;
      gone.Clear();
      foreach (KeyValuePair<InternalModel, Placed> c in placed) {
        // A destroyed InternalModel compares equal to null under Unity's overload, so this finds
        // cockpits that are gone.
        if (c.Key == null) gone.Add(c.Key);
      }
      foreach (InternalModel model in gone) placed.Remove(model);
      Vessel vessel = FlightGlobals.ActiveVessel;
      if (vessel == null) return;
      foreach (Part part in vessel.parts) {
        InternalModel model = part.internalModel;
        if (model == null || string.IsNullOrEmpty(model.internalName)) continue;
        Openings found;
        if (!kinds.TryGetValue(model.internalName, out found)) {
          // Kinds met while a job runs are not recorded, so a later Look picks them up.
          if (working) continue;
          found = new Openings();
          kinds[model.internalName] = found;
          // Gather returns null when there are no eyes or no triangles; the kind is then Done
          // without Found and is not tried again.
          Job job = Gather(model, found);
          if (job == null) {
            found.Done = true;
            continue;
          }
          working = true;
          ThreadPool.QueueUserWorkItem(Work, job);
        }
        // Done is read first: it is written last on the pool thread, so once it is true, Found and
        // the rest are complete.
        if (found.Done && found.Found && !placed.ContainsKey(model)) placed[model] = Place(model, found);
      }
    }

    // Copies the opaque, readable surfaces of the interior and the seats' eyes into the
    // cockpit's own space.
    static Job Gather(InternalModel model, Openings found) {
      // Two passes. The first picks meshes and counts triangle indices, so tri is allocated once.
      // The second transforms each mesh's vertices into the model's space and writes the
      // triangles. A mesh shared by several filters has its vertices and triangles read once and
      // is cached. Example: 3000 indices give 1000 triangles and 9000 floats.
      Stopwatch clock = Stopwatch.StartNew();
      Matrix4x4 toModel = model.transform.worldToLocalMatrix;
      int unreadable = 0;
      var filters = new List<MeshFilter>();
      long indices = 0;
      foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(false)) {
        Renderer renderer = filter.GetComponent<Renderer>();
        Mesh mesh = filter.sharedMesh;
        // Crew bodies are left out so they do not block rays.
        if (renderer == null || !renderer.enabled || mesh == null || filter.GetComponentInParent<Kerbal>() != null) continue;
        Material material = renderer.sharedMaterial;
        // Only materials with render queues from 1500 up to below 2450 count as walls, and
        // depth-mask shaders are skipped. Anything drawn later, such as window glass, is treated
        // as open.
        if (material == null || material.shader == null || material.renderQueue >= 2450 || material.renderQueue < 1500
          || material.shader.name.IndexOf("DepthMask", StringComparison.OrdinalIgnoreCase) >= 0) continue;
        if (!mesh.isReadable) {
          unreadable++;
          continue;
        }
        filters.Add(filter);
        // Only triangle-list submeshes are counted, matching the submeshes read in the second
        // pass.
        for (int s = 0; s < mesh.subMeshCount; s++) {
          if (mesh.GetTopology(s) == MeshTopology.Triangles) indices += mesh.GetIndexCount(s);
        }
      }
      var tri = new float[indices / 3 * 9];
      int n = 0;
      var meshes = new Dictionary<Mesh, KeyValuePair<Vector3[], int[]>>();
      var moved = new Vector3[0];
      foreach (MeshFilter filter in filters) {
        Mesh mesh = filter.sharedMesh;
        KeyValuePair<Vector3[], int[]> data;
        if (!meshes.TryGetValue(mesh, out data)) {
          var triangles = new List<int>();
          for (int s = 0; s < mesh.subMeshCount; s++) {
            if (mesh.GetTopology(s) == MeshTopology.Triangles) triangles.AddRange(mesh.GetTriangles(s));
          }
          data = new KeyValuePair<Vector3[], int[]>(mesh.vertices, triangles.ToArray());
          meshes[mesh] = data;
        }
        Matrix4x4 toCockpit = toModel * filter.transform.localToWorldMatrix;
        Vector3[] vertices = data.Key;
        int[] corners = data.Value;
        // The transformed-vertex buffer only ever grows, so it is reused across meshes.
        if (moved.Length < vertices.Length) moved = new Vector3[vertices.Length];
        for (int v = 0; v < vertices.Length; v++) moved[v] = toCockpit.MultiplyPoint3x4(vertices[v]);
        // The n + 9 check keeps writes inside tri even if the index counts disagree with what
        // GetTriangles returns.
        for (int t = 0; t + 2 < corners.Length && n + 9 <= tri.Length; t += 3) {
          Vector3 p0 = moved[corners[t]];
          Vector3 p1 = moved[corners[t + 1]];
          Vector3 p2 = moved[corners[t + 2]];
          tri[n++] = p0.x;
          tri[n++] = p0.y;
          tri[n++] = p0.z;
          tri[n++] = p1.x - p0.x;
          tri[n++] = p1.y - p0.y;
          tri[n++] = p1.z - p0.z;
          tri[n++] = p2.x - p0.x;
          tri[n++] = p2.y - p0.y;
          tri[n++] = p2.z - p0.z;
        }
      }
      var eyes = new List<Vector3>();
      foreach (InternalSeat seat in model.seats) {
        if (seat == null) continue;
        // A seated kerbal's eye is used where there is one; otherwise a point 0.37 along the
        // seat's up is used.
        if (seat.kerbalRef != null && seat.kerbalRef.eyeTransform != null) {
          eyes.Add(model.transform.InverseTransformPoint(seat.kerbalRef.eyeTransform.position));
        } else if (seat.seatTransform != null) {
          eyes.Add(model.transform.InverseTransformPoint(seat.seatTransform.position + seat.seatTransform.up * 0.37f));
        }
      }
      if (eyes.Count == 0 || n == 0) {
        found.Said = eyes.Count == 0 ? "no seats" : "no surfaces that can be read";
        return null;
      }
      // Trims tri to what was written, so Find's count of length / 9 holds only real triangles.
      if (n < tri.Length) Array.Resize(ref tri, n);
      found.Gathered = clock.Elapsed.TotalMilliseconds;
      return new Job { Tri = tri, Eyes = eyes.ToArray(), Out = found, Unreadable = unreadable };
    }

    /// <summary>
    /// Any exception ends up in Said. Done and working are always reset, so a failed kind is not
    /// retried and the next kind can start.
    /// </summary>
    static void Work(object state) {
      var job = (Job)state;
      try {
        Find(job);
      } catch (Exception e) {
        job.Out.Said = "failed: " + e.Message;
      } finally {
        job.Out.Done = true;
        working = false;
      }
    }

    /// <summary>
    /// Builds a uniform grid over the triangles and eyes, then casts Rays directions from every
    /// eye. A direction missed by any eye is open, weighted by the share of eyes that missed it.
    /// Per eye, neighbouring misses are flood-filled into bunches that become windows, and windows
    /// from different eyes that lie within 0.3 m are merged. The work is O(Rays²) per eye in the
    /// flood fill.
    /// </summary>
    static void Find(Job job) {
      Stopwatch clock = Stopwatch.StartNew();
      float[] tri = job.Tri;
      int count = tri.Length / 9;
      var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
      Vector3 hi = -lo;
      for (int t = 0; t < count; t++) {
        int at = t * 9;
        for (int corner = 0; corner < 3; corner++) {
          int edge = at + 3 * corner;
          Vector3 p = corner == 0
            ? new Vector3(tri[at], tri[at + 1], tri[at + 2])
            : new Vector3(tri[at] + tri[edge], tri[at + 1] + tri[edge + 1], tri[at + 2] + tri[edge + 2]);
          lo = Vector3.Min(lo, p);
          hi = Vector3.Max(hi, p);
        }
      }
      foreach (Vector3 eye in job.Eyes) {
        lo = Vector3.Min(lo, eye);
        hi = Vector3.Max(hi, eye);
      }
      // The 1 cm margin keeps points on the box's faces inside the outer cells.
      lo -= Vector3.one * 0.01f;
      hi += Vector3.one * 0.01f;
      Vector3 extent = hi - lo;
      // a grid of cells, 24 along the longest side, each listing the triangles in it
      float cell = Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z)) / 24f;
      // Example: a 2 × 1 × 3 m box gives cell 0.125 m and a 16 × 8 × 24 grid.
      int nx = Mathf.Max(1, Mathf.CeilToInt(extent.x / cell));
      int ny = Mathf.Max(1, Mathf.CeilToInt(extent.y / cell));
      int nz = Mathf.Max(1, Mathf.CeilToInt(extent.z / cell));
      var cells = new List<int>[nx * ny * nz];
      for (int t = 0; t < count; t++) {
        int at = t * 9;
        float x = tri[at], y = tri[at + 1], z = tri[at + 2];
        // A triangle is listed in every cell its bounding box touches, clamped to the grid, so a
        // triangle may sit in many cells.
        int x0 = Mathf.Clamp((int)((Mathf.Min(x, Mathf.Min(x + tri[at + 3], x + tri[at + 6])) - lo.x) / cell), 0, nx - 1);
        int x1 = Mathf.Clamp((int)((Mathf.Max(x, Mathf.Max(x + tri[at + 3], x + tri[at + 6])) - lo.x) / cell), 0, nx - 1);
        int y0 = Mathf.Clamp((int)((Mathf.Min(y, Mathf.Min(y + tri[at + 4], y + tri[at + 7])) - lo.y) / cell), 0, ny - 1);
        int y1 = Mathf.Clamp((int)((Mathf.Max(y, Mathf.Max(y + tri[at + 4], y + tri[at + 7])) - lo.y) / cell), 0, ny - 1);
        int z0 = Mathf.Clamp((int)((Mathf.Min(z, Mathf.Min(z + tri[at + 5], z + tri[at + 8])) - lo.z) / cell), 0, nz - 1);
        int z1 = Mathf.Clamp((int)((Mathf.Max(z, Mathf.Max(z + tri[at + 5], z + tri[at + 8])) - lo.z) / cell), 0, nz - 1);
        for (int cx = x0; cx <= x1; cx++) {
          for (int cy = y0; cy <= y1; cy++) {
            for (int cz = z0; cz <= z1; cz++) {
              int index = cx + nx * (cy + ny * cz);
              if (cells[index] == null) cells[index] = new List<int>();
              cells[index].Add(t);
            }
          }
        }
      }
      var dirs = new Vector3[Rays];
      float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
      for (int r = 0; r < Rays; r++) {
        // Heights run evenly from just under 1 to just over −1, and each point turns by the golden
        // angle, so all rays cover equal areas. Ray 0 has z = 1 − 1/2048.
        float z = 1f - (2f * r + 1f) / Rays;
        float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
        float turn = golden * r;
        dirs[r] = new Vector3(radius * Mathf.Cos(turn), radius * Mathf.Sin(turn), z);
      }
      int eyes = job.Eyes.Length;
      var dist = new float[eyes, Rays];
      double sum = 0d;
      int hits = 0;
      for (int e = 0; e < eyes; e++) {
        for (int r = 0; r < Rays; r++) {
          float d = Nearest(job.Eyes[e], dirs[r], tri, cells, lo, cell, nx, ny, nz);
          dist[e, r] = d;
          // Size is the mean distance to the walls over all hits; it stays 1 when nothing is hit.
          if (d < float.MaxValue) {
            sum += d;
            hits++;
          }
        }
      }
      // each ray's share of the sphere
      float step = 4f * Mathf.PI / Rays;
      Openings found = job.Out;
      found.Size = hits > 0 ? (float)(sum / hits) : 1f;
      var wayOf = new int[Rays];
      var ways = new List<Vector3>();
      var weights = new List<float>();
      float open = 0f;
      for (int r = 0; r < Rays; r++) {
        int missed = 0;
        for (int e = 0; e < eyes; e++) {
          if (dist[e, r] == float.MaxValue) missed++;
        }
        wayOf[r] = -1;
        if (missed != 0) {
          // Example: 4π/2048 ≈ 0.00614 sr per ray; with 2 eyes and 1 miss, the weight is 0.00307
          // sr.
          float weight = step * missed / eyes;
          wayOf[r] = ways.Count;
          ways.Add(dirs[r]);
          weights.Add(weight);
          open += weight;
        }
      }
      var windows = new List<Window>();
      var taken = new bool[Rays];
      var bunch = new List<int>();
      for (int e = 0; e < eyes; e++) {
        // taken is per eye, so each eye's bunches are found on their own.
        Array.Clear(taken, 0, Rays);
        for (int r = 0; r < Rays; r++) {
          if (taken[r] || dist[e, r] != float.MaxValue) continue;
          bunch.Clear();
          bunch.Add(r);
          taken[r] = true;
          // bunch grows while it is being walked; this is a breadth-first flood over missed
          // directions within 8° of any member.
          for (int b = 0; b < bunch.Count; b++) {
            for (int o = 0; o < Rays; o++) {
              if (!taken[o] && dist[e, o] == float.MaxValue && Vector3.Dot(dirs[bunch[b]], dirs[o]) > Together) {
                taken[o] = true;
                bunch.Add(o);
              }
            }
          }
          // Bunches of fewer than 3 rays, under about 0.018 sr, are not windows.
          if (bunch.Count < 3) continue;
          Vector3 middle = Vector3.zero;
          foreach (int b in bunch) middle += dirs[b];
          middle.Normalize();
          // how far off the walls around the opening are
          double edgeSum = 0d;
          int edges = 0;
          // The rim distance is the mean distance of this eye's hit rays lying within 8° of any
          // ray in the bunch, that is, the walls around the opening.
          for (int o = 0; o < Rays; o++) {
            if (dist[e, o] == float.MaxValue) continue;
            foreach (int b in bunch) {
              if (Vector3.Dot(dirs[b], dirs[o]) > Together) {
                edgeSum += dist[e, o];
                edges++;
                break;
              }
            }
          }
          float off = edges > 0 ? (float)(edgeSum / edges) : found.Size;
          // At is the opening's centre, placed the rim distance from the eye. Example: 50 rays
          // give 0.307 sr, and at 0.5 m that is 0.0767 m², logged as 767 cm².
          var window = new Window { Out = middle, Seen = bunch.Count * step, At = job.Eyes[e] + middle * off };
          window.Area = window.Seen * off * off;
          foreach (int b in bunch) {
            if (wayOf[b] >= 0) window.Ways.Add(wayOf[b]);
          }
          Window same = null;
          foreach (Window w in windows) {
            // sqrMagnitude under 0.09 means within 0.3 m, treated as the same window seen from
            // another eye.
            if ((w.At - window.At).sqrMagnitude < 0.09f) {
              same = w;
              break;
            }
          }
          if (same == null) {
            windows.Add(window);
            continue;
          }
          // The larger sighting's position and direction are kept, but the open directions of both
          // are joined.
          if (window.Area > same.Area) {
            same.At = window.At;
            same.Out = window.Out;
            same.Area = window.Area;
            same.Seen = window.Seen;
          }
          foreach (int w in window.Ways) {
            if (!same.Ways.Contains(w)) same.Ways.Add(w);
          }
        }
      }
      // Largest first, and only MostWindows are kept, which is also the lamp count.
      windows.Sort((a, b) => b.Area.CompareTo(a.Area));
      if (windows.Count > MostWindows) windows.RemoveRange(MostWindows, windows.Count - MostWindows);
      // These are written before Found and Done, so the game's thread never sees a half-filled
      // Openings.
      found.Ways = ways.ToArray();
      found.Weights = weights.ToArray();
      found.Open = open;
      found.Windows = windows.ToArray();
      found.Found = true;
      var said = new StringBuilder(count + " surfaces, " + eyes + " eye(s), walls " + found.Size.ToString("F2")
        + " m off, " + (open / (4f * Mathf.PI) * 100f).ToString("F1") + "% of the view open (" + open.ToString("F2")
        + " sr), " + windows.Count + " window(s)");
      foreach (Window w in windows) {
        said.Append(" [" + (w.Area * 10000f).ToString("F0") + " cm² at " + w.At.ToString("F2") + " looking " + w.Out.ToString("F2") + "]");
      }
      if (job.Unreadable > 0) said.Append(", " + job.Unreadable + " surfaces that could not be read (taken as open)");
      said.Append(", copied in " + found.Gathered.ToString("F1") + " ms on the game's thread, looked at in " + clock.ElapsedMilliseconds + " ms on another");
      found.Said = said.ToString();
    }

    // How far along the ray the nearest surface is, walking the grid cell by cell;
    // float.MaxValue where it hits nothing.
    static float Nearest(Vector3 from, Vector3 way, float[] tri, List<int>[] cells, Vector3 lo, float cell, int nx, int ny, int nz) {
      // A grid walk from the eye's cell: nextX, nextY and nextZ are the ray distances to the next
      // cell wall on each axis, and step is the distance between walls. An axis the ray barely
      // moves along is never stepped.
      int cx = Mathf.Clamp((int)((from.x - lo.x) / cell), 0, nx - 1);
      int cy = Mathf.Clamp((int)((from.y - lo.y) / cell), 0, ny - 1);
      int cz = Mathf.Clamp((int)((from.z - lo.z) / cell), 0, nz - 1);
      int sx = way.x > 0f ? 1 : -1;
      int sy = way.y > 0f ? 1 : -1;
      int sz = way.z > 0f ? 1 : -1;
      float nextX = Mathf.Abs(way.x) > 1e-9f ? (lo.x + (cx + (sx > 0 ? 1 : 0)) * cell - from.x) / way.x : float.MaxValue;
      float nextY = Mathf.Abs(way.y) > 1e-9f ? (lo.y + (cy + (sy > 0 ? 1 : 0)) * cell - from.y) / way.y : float.MaxValue;
      float nextZ = Mathf.Abs(way.z) > 1e-9f ? (lo.z + (cz + (sz > 0 ? 1 : 0)) * cell - from.z) / way.z : float.MaxValue;
      float stepX = Mathf.Abs(way.x) > 1e-9f ? cell / Mathf.Abs(way.x) : float.MaxValue;
      float stepY = Mathf.Abs(way.y) > 1e-9f ? cell / Mathf.Abs(way.y) : float.MaxValue;
      float stepZ = Mathf.Abs(way.z) > 1e-9f ? cell / Mathf.Abs(way.z) : float.MaxValue;
      float best = float.MaxValue;
      while (true) {
        List<int> inCell = cells[cx + nx * (cy + ny * cz)];
        if (inCell != null) {
          foreach (int t in inCell) {
            float d = Hit(from, way, tri, t * 9);
            if (d < best) best = d;
          }
        }
        float leave = Mathf.Min(nextX, Mathf.Min(nextY, nextZ));
        // A hit found here may lie beyond this cell, since triangles span cells; it is final only
        // once it is no farther than where the ray leaves the cell.
        if (best <= leave) return best;
        // Ties go to y, then z; the walk ends when it steps out of the grid.
        if (nextX < nextY && nextX < nextZ) {
          cx += sx;
          if (cx < 0 || cx >= nx) return best;
          nextX += stepX;
        } else if (nextY < nextZ) {
          cy += sy;
          if (cy < 0 || cy >= ny) return best;
          nextY += stepY;
        } else {
          cz += sz;
          if (cz < 0 || cz >= nz) return best;
          nextZ += stepZ;
        }
      }
    }

    // Where the ray meets the triangle at that place in the list (Möller-Trumbore);
    // float.MaxValue where it does not.
    static float Hit(Vector3 from, Vector3 way, float[] tri, int at) {
      // Möller-Trumbore with no back-face culling, so both sides of a surface block light.
      float e1x = tri[at + 3], e1y = tri[at + 4], e1z = tri[at + 5];
      float e2x = tri[at + 6], e2y = tri[at + 7], e2z = tri[at + 8];
      float px = way.y * e2z - way.z * e2y;
      float py = way.z * e2x - way.x * e2z;
      float pz = way.x * e2y - way.y * e2x;
      float det = e1x * px + e1y * py + e1z * pz;
      // A determinant near zero means the ray runs parallel to the triangle's plane.
      if (det > -1e-12f && det < 1e-12f) return float.MaxValue;
      float inv = 1f / det;
      float tx = from.x - tri[at];
      float ty = from.y - tri[at + 1];
      float tz = from.z - tri[at + 2];
      float u = (tx * px + ty * py + tz * pz) * inv;
      if (u < 0f || u > 1f) return float.MaxValue;
      float qx = ty * e1z - tz * e1y;
      float qy = tz * e1x - tx * e1z;
      float qz = tx * e1y - ty * e1x;
      float v = (way.x * qx + way.y * qy + way.z * qz) * inv;
      if (v < 0f || u + v > 1f) return float.MaxValue;
      float d = (e2x * qx + e2y * qy + e2z * qz) * inv;
      // Written as !(d > 0.001), so hits within 1 mm of the start are ignored, and so is NaN.
      if (!(d > 0.001f)) return float.MaxValue;
      return d;
    }

    /// <summary>
    /// Makes a Placed for one model and hangs one spot lamp at each window, just inside the opening
    /// and facing inward. Lamps start dark and are only lit when Make runs. The range grows with
    /// the window's area: 0.0767 m² gives sqrt(25 · 0.0767 / π) ≈ 0.78 m, clamped to 0.3 to 4 m.
    /// </summary>
    static Placed Place(InternalModel model, Openings found) {
      var placing = new Placed { Model = model, Found = found };
      int n = found.Ways.Length;
      placing.Ways = new Vector3[n];
      placing.Out = new Vector3[n];
      placing.Seen = new Color[n];
      Vector3 facing = Vector3.zero;
      for (int i = 0; i < n; i++) {
        // Directions are turned from the model's own space into its world space once, here; Make
        // rotates them further each frame.
        placing.Ways[i] = model.transform.TransformDirection(found.Ways[i]);
        facing += placing.Ways[i] * found.Weights[i];
      }
      placing.Facing = facing.sqrMagnitude > 1e-8f ? facing.normalized : Vector3.zero;
      bool any = false;
      foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(false)) {
        if (!any) {
          placing.Where = renderer.bounds;
          any = true;
        } else {
          placing.Where.Encapsulate(renderer.bounds);
        }
      }
      // A model with no renderers gets a 1 m box at its position, so For still has a centre to
      // measure to.
      if (!any) placing.Where = new Bounds(model.transform.position, Vector3.one);
      foreach (Light old in model.GetComponentsInChildren<Light>(true)) {
        if (old != null && old.name == LampName) UnityEngine.Object.Destroy(old.gameObject);
      }
      placing.Lamps = new Light[found.Windows.Length];
      for (int i = 0; i < found.Windows.Length; i++) {
        Window window = found.Windows[i];
        var holder = new GameObject(LampName);
        holder.transform.SetParent(model.transform, false);
        holder.transform.localPosition = window.At - window.Out * 0.03f;
        holder.transform.localRotation = Quaternion.LookRotation(-window.Out);
        Light lamp = holder.AddComponent<Light>();
        lamp.type = LightType.Spot;
        lamp.spotAngle = 150f;
        lamp.shadows = LightShadows.None;
        lamp.renderMode = LightRenderMode.Auto;
        lamp.cullingMask = 1114112;
        lamp.range = Mathf.Clamp(Mathf.Sqrt(25f * window.Area / Mathf.PI), 0.3f, 4f);
        lamp.intensity = 0f;
        lamp.enabled = lampsOn;
        placing.Lamps[i] = lamp;
      }
      return placing;
    }

    // The cockpit the camera is in, or else the nearest one.
    static Placed For(Camera cam) {
      // A cockpit whose bounds hold the camera wins at once; otherwise the cockpit with the
      // nearest bounds centre is chosen. null only when nothing is placed.
      Vector3 at = cam.transform.position;
      Placed nearest = null;
      float best = float.MaxValue;
      foreach (KeyValuePair<InternalModel, Placed> c in placed) {
        if (c.Key == null) continue;
        if (c.Value.Where.Contains(at)) return c.Value;
        float d = (c.Value.Where.center - at).sqrMagnitude;
        if (d < best) {
          best = d;
          nearest = c.Value;
        }
      }
      return nearest;
    }

    /// <summary>
    /// Make runs for every placed cockpit on the first call in a frame only, and the lamps are
    /// switched on then if they were off. Returns false, with a default probe, when no cockpit is
    /// placed.
    /// </summary>
    internal static bool Probe(Camera cam, SphericalHarmonicsL2 outside, Color glow, Color sun, out SphericalHarmonicsL2 inside) {
      inside = default(SphericalHarmonicsL2);
      if (madeAt != Time.frameCount) {
        madeAt = Time.frameCount;
        foreach (KeyValuePair<InternalModel, Placed> c in placed) {
          if (c.Key != null) Make(c.Value, outside, glow, sun);
        }
        if (!lampsOn) Lamps(true);
      }
      Placed cockpit = For(cam);
      if (cockpit == null) return false;
      inside = cockpit.Probe;
      return true;
    }

    /// <summary>
    /// The light in, came, is the outside colour in each open direction, negatives clamped to zero,
    /// times that direction's solid angle. The probe gets came as ambient, a sun term and the glow.
    /// Each lamp takes the solid-angle-weighted mean of its window's directions, in gamma space.
    /// Its colour is scaled so the brightest channel is 1, and the brightness becomes the
    /// intensity. Example: (0.4, 0.2, 0.1) gives colour (1, 0.5, 0.25) and intensity 0.4 ×
    /// LampGain.
    /// </summary>
    static void Make(Placed p, SphericalHarmonicsL2 outside, Color glow, Color sun) {
      // Without internal space or an active vessel, directions are used unrotated.
      Quaternion toWorld = InternalSpace.Instance != null && FlightGlobals.ActiveVessel != null
        ? InternalSpace.InternalToWorld(Quaternion.identity) : Quaternion.identity;
      int n = p.Ways.Length;
      for (int i = 0; i < n; i++) p.Out[i] = toWorld * p.Ways[i];
      if (n > 0) outside.Evaluate(p.Out, p.Seen);
      float[] weights = p.Found.Weights;
      Color came = Color.black;
      for (int i = 0; i < n; i++) {
        came += new Color(Mathf.Max(0f, p.Seen[i].r), Mathf.Max(0f, p.Seen[i].g), Mathf.Max(0f, p.Seen[i].b)) * weights[i];
      }
      Window[] windows = p.Found.Windows;
      for (int k = 0; k < windows.Length && k < p.Lamps.Length; k++) {
        Light lamp = p.Lamps[k];
        if (lamp == null) continue;
        Color sum = Color.black;
        float total = 0f;
        foreach (int w in windows[k].Ways) {
          sum += new Color(Mathf.Max(0f, p.Seen[w].r), Mathf.Max(0f, p.Seen[w].g), Mathf.Max(0f, p.Seen[w].b)) * weights[w];
          total += weights[w];
        }
        Color colour = total > 0f ? (sum / total).gamma : Color.black;
        float brightest = Mathf.Max(colour.r, Mathf.Max(colour.g, colour.b));
        lamp.color = brightest > 0.0001f ? new Color(colour.r / brightest, colour.g / brightest, colour.b / brightest) : Color.black;
        lamp.intensity = brightest * LampGain;
      }
      var probe = default(SphericalHarmonicsL2);
      probe.AddAmbientLight(came * 0.053051643f);
      p.SunIn = 0f;
      // The sun term is zero unless the open view, on average, faces the sun. Example: facing it
      // head on with half the view open gives sun × 0.5 × 0.4 / 0.6 ≈ 0.33 × sun.
      if (Planetarium.fetch != null && Planetarium.fetch.Sun != null && FlightGlobals.ActiveVessel != null && p.Facing != Vector3.zero) {
        Vector3 toSun = ((Vector3)(Planetarium.fetch.Sun.position - FlightGlobals.ActiveVessel.CoMD)).normalized;
        p.SunIn = Mathf.Max(0f, Vector3.Dot(toWorld * p.Facing, toSun));
        probe.AddAmbientLight(sun * (p.SunIn * p.Found.Open / (4f * Mathf.PI) * Thrown / 0.6f));
      }
      probe.AddAmbientLight(glow);
      p.Probe = probe;
      p.Came = came;
    }

    /// <summary>
    /// Stores the state, so lamps made later by Place start switched the same way.
    /// </summary>
    internal static void Lamps(bool on) {
      lampsOn = on;
      foreach (KeyValuePair<InternalModel, Placed> c in placed) {
        if (c.Key == null) continue;
        foreach (Light lamp in c.Value.Lamps) {
          if (lamp != null) lamp.enabled = on;
        }
      }
    }

    /// <summary>
    /// One line of text per interior kind, then per placed cockpit with its light and lamps,
    /// separated by semicolons.
    /// </summary>
    internal static string Said() {
      var said = new StringBuilder();
      foreach (KeyValuePair<string, Openings> c in kinds) said.Append(c.Key + ": " + c.Value.Said + "; ");
      foreach (KeyValuePair<InternalModel, Placed> c in placed) {
        if (c.Key == null) continue;
        said.Append(c.Key.internalName + " in " + (c.Key.part != null ? c.Key.part.partInfo.title : "?")
          + ": light come in " + c.Value.Came.ToString() + ", the sun " + c.Value.SunIn.ToString("F2") + " square to its windows");
        foreach (Light lamp in c.Value.Lamps) {
          if (lamp != null) {
            said.Append(", a window's lamp " + lamp.color.ToString() + " x " + lamp.intensity.ToString("F3") + " to "
              + lamp.range.ToString("F2") + " m" + (lamp.enabled ? "" : " (off)"));
          }
        }
        said.Append("; ");
      }
      return said.ToString();
    }

    // The way the open view of a cockpit's kind mostly looks, in its own space.
    internal static Vector3 WindowWay(InternalModel model) {
      // The open directions weighted by solid angle and averaged, in the model's own space. It is
      // zero when the kind is unknown, not yet worked out, failed, or its directions cancel.
      Openings found;
      if (model == null || !kinds.TryGetValue(model.internalName, out found) || !found.Found) return Vector3.zero;
      Vector3 way = Vector3.zero;
      for (int i = 0; i < found.Ways.Length; i++) way += found.Ways[i] * found.Weights[i];
      if (!(way.sqrMagnitude > 1e-8f)) return Vector3.zero;
      return way.normalized;
    }

    // A text map of the open directions of the cockpit the camera is in, with its windows numbered.
    internal static string Map(Camera cam) {
      // An equirectangular map 72 columns wide and 30 rows high. Example: straight ahead (+z,
      // level) lands in row 15, column 36. Window numbers are drawn after the open directions, so
      // they overwrite them.
      Placed cockpit = cam != null ? For(cam) : null;
      if (cockpit == null) return "no cockpit";
      var grid = new char[30, 72];
      for (int row = 0; row < 30; row++) {
        for (int col = 0; col < 72; col++) grid[row, col] = '.';
      }
      Action<Vector3, char> mark = (way, c) => {
        float across = Mathf.Atan2(way.x, way.z);
        float up = Mathf.Asin(Mathf.Clamp(way.y, -1f, 1f));
        grid[Mathf.Clamp((int)((0.5f - up / Mathf.PI) * 30f), 0, 29),
          Mathf.Clamp((int)((across / Mathf.PI * 0.5f + 0.5f) * 72f), 0, 71)] = c;
      };
      foreach (Vector3 way in cockpit.Found.Ways) mark(way, '#');
      for (int i = 0; i < cockpit.Found.Windows.Length; i++) mark(cockpit.Found.Windows[i].Out, (char)('1' + i));
      var map = new StringBuilder("the turn from +z (middle) round through +x (right); up at the top\n");
      for (int row = 0; row < 30; row++) {
        for (int col = 0; col < 72; col++) map.Append(grid[row, col]);
        map.Append('\n');
      }
      return map.ToString();
    }

    /// <summary>
    /// Destroys every lamp and clears both dictionaries, so every kind is worked out again. working
    /// is cleared as well.
    /// </summary>
    internal static void Forget() {
      foreach (KeyValuePair<InternalModel, Placed> c in placed) {
        foreach (Light lamp in c.Value.Lamps) {
          if (lamp != null) UnityEngine.Object.Destroy(lamp.gameObject);
        }
      }
      kinds.Clear();
      placed.Clear();
      working = false;
    }
  }
}
