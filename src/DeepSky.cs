/*
 * Overlays generated nebulae, clouds, far galaxies and stars on each face of the game's sky cube.
 * Update watches the sky object and the seed. When either changes, it reads the face geometry
 * (Measure), estimates the galaxy's plane from the game's own sky pictures (Band), builds one Plan
 * from the seed, and queues one worker per face to render that face's pixels. Workers write only
 * their own Face's Dots and then raise the shared made counter. Once every face has reported,
 * Attach turns the pixels into textures on the main thread. From then on, LateUpdate sets each
 * face's brightness and Draw, hooked to Camera.onPreCull, submits the meshes for every camera.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalLight
{
    // THE DEEP SKY. The game's backdrop is a cube of six pictures of the night sky.
    // This lays a generated deep sky over those same faces: faint cloud and fine
    // stars, a few nebulae and far galaxies, and the odd warm or violet hue. It is
    // worked out once per seed, on worker threads, and added over the game's own
    // backdrop, which stays as it is. It sets no light.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    [DefaultExecutionOrder(200)]
    public sealed class DeepSky : MonoBehaviour
    {
        /// <summary>
        /// Edge length in pixels of every generated face picture. Each face holds Size*Size
        /// colours, about a million, while it is worked out, and Plan.Draw samples the sky once per
        /// pixel.
        /// </summary>
        const int Size = 1024;

        GalaxyCubeControl sky;
        /// <summary>
        /// One additive material shared by all faces; each face's own picture and tint go in
        /// through its property block, so the material is made once and kept across rebuilds.
        /// </summary>
        Material ink;
        /// <summary>
        /// Rebuilt from scratch whenever the sky object or the seed changes; only the main thread
        /// adds or clears entries, and it never does so while workers are out.
        /// </summary>
        readonly List<Face> faces = new List<Face>();
        /// <summary>
        /// Workers raise it with Interlocked.Increment only after storing their Dots, so once it
        /// reaches faces.Count every face's pixels are in place; volatile keeps Update from reading
        /// a stale count.
        /// </summary>
        volatile int made;       // faces whose layout has been worked out, counting ones that failed
        /// <summary>
        /// The seed the current layout was made for, set when the work is queued rather than when
        /// it finishes, so a seed changed mid-work still differs and triggers another build
        /// afterwards.
        /// </summary>
        int seedMade = -1;
        bool working, applied;   // the layouts are out / the view is made and shown
        /// <summary>
        /// Brightest sky colour seen so far; it only ever grows and is not reset on rebuild, so a
        /// face's tint is relative to the brightest the game has shown since this object was
        /// created.
        /// </summary>
        float brightest;
        /// <summary>
        /// showing gates Draw without unhooking it; hooked makes sure Draw is added to
        /// Camera.onPreCull at most once.
        /// </summary>
        bool showing, hooked;

        /// <summary>
        /// Scratch block for reading the game's per-renderer properties; only LateUpdate on the
        /// main thread uses it, and GetPropertyBlock overwrites it each time.
        /// </summary>
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        /// <summary>
        /// Status text for other code to show: empty when the deep sky is off or ready, a waiting
        /// message while layouts are being worked out.
        /// </summary>
        public static string Report = "";

        void Awake()
        {
            // The add-on is created once at startup, so it must outlive scene changes to keep its
            // textures and its camera hook.
            DontDestroyOnLoad(gameObject);
            Daylight.Setup();
        }

        void OnDestroy()
        {
            // Unhook first so no camera calls Draw on a destroyed object, then free the textures
            // and material, which Unity does not release on its own.
            if (hooked) Camera.onPreCull -= Draw;
            foreach (Face one in faces)
                if (one.Picture != null) Destroy(one.Picture);
            if (ink != null) Destroy(ink);
        }

        // Drawn into every camera that sees a face's layer, over each of the game's
        // own sky faces.
        void Draw(Camera cam)
        {
            if (!showing || cam == null) return;
            foreach (Face face in faces)
            {
                // Faces from a rebuild in progress have no Mesh or Props until Attach, so nothing
                // is drawn while new layouts are worked out; inactive faces of the game's sky are
                // skipped too.
                if (face.Its == null || face.Mesh == null || face.Props == null || !face.Its.gameObject.activeInHierarchy) continue;
                int layer = face.Its.gameObject.layer;
                // Only cameras that render the face's layer get the overlay, and it is drawn on
                // that same layer so it shows wherever the game's face shows.
                if ((cam.cullingMask & (1 << layer)) == 0) continue;
                // A hair in front of the game's own sky.
                Matrix4x4 lifted = face.Its.transform.localToWorldMatrix * Matrix4x4.Scale(Vector3.one * 0.985f);
                // Passing the camera makes the mesh draw for this camera only, this frame, so it
                // is resubmitted at each pre-cull; it casts and receives no shadows.
                Graphics.DrawMesh(face.Mesh, lifted, ink, layer, cam, 0, face.Props, ShadowCastingMode.Off, false);
            }
        }

        void Update()
        {
            GalaxyCubeControl now = GalaxyCubeControl.Instance;
            // When unwanted, the sky is only hidden and its textures kept, so turning it back on
            // with the same sky and seed needs no new work.
            bool want = Daylight.Deep != null && (bool)Daylight.Deep && Daylight.On;
            // The seed setting is rounded to the nearest whole number; with no setting, 7 is used.
            int seed = Daylight.SkySeed != null ? Mathf.RoundToInt((float)Daylight.SkySeed) : 7;
            if (now == null || !want)
            {
                Show(false);
                Report = "";
                return;
            }
            // A new sky object or a new seed needs a new layout. While workers are still out, the
            // change waits and is picked up on the first Update after they finish, because sky or
            // seedMade still differ then.
            if (now != sky || seed != seedMade)
            {
                if (!working)
                {
                    // Old pictures are destroyed before the list is cleared; until Attach runs
                    // again nothing is drawn, since the new faces have no mesh and applied is
                    // false.
                    foreach (Face one in faces) if (one.Picture != null) Destroy(one.Picture);
                    faces.Clear();
                    sky = now;
                    seedMade = seed;
                    applied = false;
                    made = 0;
                    // With no usable face, sky is cleared so that the next Update tries again.
                    if (!Measure()) { sky = null; return; }
                    working = true;
                    Vector3 pole, heart;
                    Band(out pole, out heart);
                    Plan plan = new Plan(seed, pole, heart);
                    foreach (Face face in faces)
                    {
                        // A copy so each queued delegate captures its own face; under older C#
                        // rules the foreach variable is one shared variable, and every work item
                        // would see the last face.
                        Face one = face;
                        // The white cloud and the scattered stars are laid out once,
                        // here, for the whole sky, and then projected down each face.
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            // A failed face still counts: it gets an all-zero picture, which adds
                            // nothing when drawn additively, so the wait below still ends.
                            try { one.Dots = plan.Draw(one.Corner, one.Across, one.Up, Size); }
                            catch (Exception) { one.Dots = new Color32[Size * Size]; }
                            // Incremented only after Dots is stored, so the main thread never sees
                            // the full count before every face's pixels exist.
                            Interlocked.Increment(ref made);
                        });
                    }
                }
            }
            // Unity objects such as textures may only be made on the main thread, so the finished
            // pixel arrays become pictures here rather than in the workers.
            if (working && made >= faces.Count)
            {
                working = false;
                Attach();
                applied = true;
            }
            if (!applied) { Report = "The deep sky is being worked out."; return; }
            Report = "";
        }

        void LateUpdate()
        {
            // Re-checks Update's conditions, because a sky swapped or the deep sky turned off
            // since then must not be shown with stale faces.
            if (!applied || sky == null || sky != GalaxyCubeControl.Instance || Daylight.Deep == null || !(bool)Daylight.Deep || !Daylight.On)
                return;
            Show(true);
            // Each face follows how bright the game shows its own sky there, against the
            // brightest the game has shown it so far, scaled by the glow setting.
            float peak = Mathf.Max(sky.maxGalaxyColor.r, Mathf.Max(sky.maxGalaxyColor.g, sky.maxGalaxyColor.b));
            brightest = Mathf.Max(brightest, peak);
            float glow = Daylight.SkyGlow != null ? (float)Daylight.SkyGlow : 1f;
            foreach (Face face in faces)
            {
                if (face.Its == null || face.Props == null) continue;
                face.Its.GetPropertyBlock(block);
                // The game sets each face's colour through its property block; when the block is
                // empty, the sky's maximum colour is used instead.
                Color now = block.isEmpty ? sky.maxGalaxyColor : block.GetColor("_Color");
                // Example: brightest so far 0.8 and this face showing 0.4 gives shape 0.5; before
                // any brightness has been seen, shape is 1.
                float shape = brightest > 0.0001f ? Mathf.Clamp01(Mathf.Max(now.r, Mathf.Max(now.g, now.b)) / brightest) : 1f;
                // lift is 0.4 × shape × glow, so with the example above and glow 1 each colour
                // channel is tinted to 0.2, with alpha kept at 0.5.
                float lift = 0.5f * shape * 0.8f * glow;
                face.Props.SetColor("_TintColor", new Color(lift, lift, lift, 0.5f));
            }
        }

        void Show(bool on) { showing = on; }

        // Finds the game's sky faces: for each, the corner and its two edges, in the
        // sky's own space, read off the mesh's texture corners.
        bool Measure()
        {
            // Inactive children are included; renderers whose names carry this add-on's prefix are
            // skipped.
            foreach (Renderer its in sky.GetComponentsInChildren<Renderer>(true))
            {
                if (its == null || its.name.StartsWith("Natural Light")) continue;
                MeshFilter filter = its.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                // Only meshes whose data the CPU can read, with at least four vertices and one
                // texture coordinate per vertex, can be measured.
                if (mesh == null || !mesh.isReadable || mesh.vertexCount < 4) continue;
                Vector3[] vertex = mesh.vertices;
                Vector2[] uv = mesh.uv;
                if (uv == null || uv.Length != vertex.Length) continue;
                int corner = 0, across = 0, up = 0;
                // Picks the vertices whose texture coordinates lie nearest (0,0), (1,0) and (0,1);
                // replacing only on a strictly closer one keeps the first vertex on ties.
                for (int i = 1; i < vertex.Length; i++)
                {
                    if ((uv[i] - new Vector2(0f, 0f)).sqrMagnitude < (uv[corner] - new Vector2(0f, 0f)).sqrMagnitude) corner = i;
                    if ((uv[i] - new Vector2(1f, 0f)).sqrMagnitude < (uv[across] - new Vector2(1f, 0f)).sqrMagnitude) across = i;
                    if ((uv[i] - new Vector2(0f, 1f)).sqrMagnitude < (uv[up] - new Vector2(0f, 1f)).sqrMagnitude) up = i;
                }
                // The points go from the face's space through world space into the sky's own, so
                // all faces share one frame; a texture point (u,v) then lies at Corner + Across*u
                // + Up*v.
                Vector3 p = sky.transform.InverseTransformPoint(its.transform.TransformPoint(vertex[corner]));
                Vector3 ax = sky.transform.InverseTransformPoint(its.transform.TransformPoint(vertex[across])) - p;
                Vector3 dn = sky.transform.InverseTransformPoint(its.transform.TransformPoint(vertex[up])) - p;
                faces.Add(new Face { Name = its.name, Its = its, Corner = p, Across = ax, Up = dn });
            }
            return faces.Count > 0;
        }

        // Where the galaxy's band lies in the game's own sky: its pictures are read at
        // a small size, the pole is the direction the brighter-than-average dots lie
        // furthest from, and the heart is where within that plane they gather most.
        void Band(out Vector3 pole, out Vector3 heart)
        {
            // Defaults used if reading fails or too few samples are found: a pole straight up and
            // a heart straight ahead, at right angles as Plan needs for its third axis.
            pole = Vector3.up;
            heart = Vector3.forward;
            try
            {
                List<Vector3> aim = new List<Vector3>();
                List<float> bright = new List<float>();
                foreach (Face face in faces)
                {
                    Texture texture = face.Its.sharedMaterial != null && face.Its.sharedMaterial.HasProperty("_MainTex")
                        ? face.Its.sharedMaterial.mainTexture : null;
                    if (texture == null) continue;
                    // Blitting to a small render target and reading that back works even when the
                    // game's texture itself can't be read on the CPU, and averages it down to 24
                    // by 24 samples.
                    RenderTexture tiny = RenderTexture.GetTemporary(24, 24, 0, RenderTextureFormat.ARGB32);
                    // The active target is saved and restored so that later rendering is not left
                    // pointing at the released temporary.
                    RenderTexture was = RenderTexture.active;
                    Graphics.Blit(texture, tiny);
                    RenderTexture.active = tiny;
                    Texture2D small = new Texture2D(24, 24, TextureFormat.RGBA32, false);
                    small.ReadPixels(new Rect(0, 0, 24, 24), 0, 0);
                    small.Apply();
                    RenderTexture.active = was;
                    RenderTexture.ReleaseTemporary(tiny);
                    Color32[] pixels = small.GetPixels32();
                    UnityEngine.Object.Destroy(small);
                    for (int r = 0; r < 24; r++)
                    {
                        for (int c = 0; c < 24; c++)
                        {
                            Color32 w = pixels[c + r * 24];
                            // Each sample gets the direction through its cell's centre, (c+0.5)/24
                            // across and (r+0.5)/24 up; its brightness is the channels' mean, from
                            // 0 to 1.
                            aim.Add((face.Corner + face.Across * ((c + 0.5f) / 24f)
                                + face.Up * ((r + 0.5f) / 24f)).normalized);
                            bright.Add((w.r + w.g + w.b) / 765f);
                        }
                    }
                }
                // Fewer than 100 samples means no face could be read (one face alone gives 576),
                // so the defaults stand.
                if (aim.Count < 100) return;
                float mean = 0f;
                foreach (float v in bright) mean += v / bright.Count;
                // A fixed seed makes the same game sky always give the same pole, whatever the
                // deep sky's own seed.
                System.Random rng = new System.Random(12345);
                float best = float.MaxValue;
                for (int trial = 0; trial < 3000; trial++)
                {
                    // Points drawn in the cube and kept only inside the unit ball, away from its
                    // centre, give evenly spread directions once normalised.
                    Vector3 axis = new Vector3((float)rng.NextDouble() * 2f - 1f, (float)rng.NextDouble() * 2f - 1f,
                        (float)rng.NextDouble() * 2f - 1f);
                    if (axis.sqrMagnitude < 0.01f || axis.sqrMagnitude > 1f) continue;
                    axis.Normalize();
                    // Scores each trial axis by the brightness-weighted mean squared cosine to the
                    // brighter-than-average samples. The lowest score is the axis those samples
                    // lie most nearly at right angles to, which is the band's pole. Evenly spread
                    // light scores 1/3, which the log reports against.
                    float wide = 0f, weight = 0f;
                    for (int i = 0; i < aim.Count; i++)
                    {
                        float excess = bright[i] - mean;
                        if (excess <= 0f) continue;
                        float sideways = Vector3.Dot(aim[i], axis);
                        wide += excess * sideways * sideways;
                        weight += excess;
                    }
                    if (weight > 0f && wide / weight < best) { best = wide / weight; pole = axis; }
                }
                Vector3 gather = Vector3.zero;
                for (int i = 0; i < aim.Count; i++)
                {
                    float excess = bright[i] - mean;
                    // Only bright samples within about 17 degrees of the plane (|cos| below 0.3)
                    // vote for the heart, each weighted by how far above the mean it is.
                    if (excess <= 0f || Mathf.Abs(Vector3.Dot(aim[i], pole)) >= 0.3f) continue;
                    gather += aim[i] * excess;
                }
                gather = Vector3.ProjectOnPlane(gather, pole);
                // If the votes cancel out, a direction in the plane is made from the pole instead.
                heart = gather.sqrMagnitude > 1e-6f ? gather.normalized : Vector3.Cross(pole, Vector3.right).normalized;
                Kit.Log("Natural Light", "the galaxy's band in this sky: pole " + pole.ToString("F2")
                    + ", brightest towards " + heart.ToString("F2") + " (bright dots lie " + best.ToString("F3")
                    + " off the plane, where 0.333 is no band at all)");
            }
            catch (Exception badly)
            {
                Kit.Log("Natural Light", "could not read the game's sky to find the galaxy's band (" + badly.Message
                    + "): the deep sky is laid out without it");
            }
        }

        void Attach()
        {
            // Tries the game's own additive particle shader first, then Unity's built-in ones by
            // name.
            Shader additive = Shader.Find("KSP/Particles/Additive")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Additive");
            if (additive == null) { Kit.Log("Natural Light", "no shader to add the deep sky with"); return; }
            if (ink == null)
                ink = new Material(additive);
            foreach (Face face in faces)
            {
                if (face.Its == null || face.Dots == null) continue;
                // RGB24 with mip levels; clamping keeps filtering at one edge from pulling in
                // pixels from the opposite edge.
                Texture2D picture = new Texture2D(Size, Size, TextureFormat.RGB24, true);
                picture.wrapMode = TextureWrapMode.Clamp;
                picture.name = "Natural Light deep sky " + face.Name;
                picture.anisoLevel = 2;
                face.Picture = picture;
                face.Picture.SetPixels32(face.Dots);
                // Apply(true, true) builds the mip levels and makes the texture non-readable,
                // releasing its CPU copy; dropping Dots frees the worker's array too.
                face.Picture.Apply(true, true);
                face.Dots = null;
                // Measure only kept renderers with a MeshFilter, so this lookup finds one.
                face.Mesh = face.Its.GetComponent<MeshFilter>().sharedMesh;
                face.Props = new MaterialPropertyBlock();
                face.Props.SetTexture("_MainTex", face.Picture);
            }
            if (!hooked) { Camera.onPreCull += Draw; hooked = true; }
            Kit.Log("Natural Light", "the deep sky is laid over " + faces.Count + " faces of the game's sky");
        }

        /// <summary>
        /// One of the game's sky faces: its renderer, its geometry in the sky's space, the pixels a
        /// worker makes for it, and the texture, mesh and property block Attach gives it.
        /// </summary>
        sealed class Face
        {
            public string Name;
            public Renderer Its;
            public Vector3 Corner, Across, Up;
            public Color32[] Dots;
            public Texture2D Picture;
            public Mesh Mesh;
            public MaterialPropertyBlock Props;
        }

        // One whole night sky from a seed: clouds along the galaxy's band, a few far
        // galaxies off it, and scattered stars. Each face's picture is drawn from it
        // by direction.
        sealed class Plan
        {
            readonly List<Cloud> clouds = new List<Cloud>();
            readonly List<Far> fars = new List<Far>();
            readonly List<Star> stars = new List<Star>();
            /// <summary>
            /// round is at right angles to pole and heart, so heart and round span the galaxy's
            /// plane whenever heart lies in it, as Band ensures.
            /// </summary>
            readonly Vector3 pole, heart, round;
            /// <summary>
            /// The permutation is doubled to 512 so that Noise can index perm[x+1] and perm[a+1]
            /// past 255 without wrapping.
            /// </summary>
            readonly int[] perm = new int[512];
            /// <summary>
            /// Offsets every noise lookup by a seeded amount from 0 up to 50.
            /// </summary>
            readonly float shift;

            /// <summary>
            /// Everything here is fixed once built; Draw and all it calls only read fields and
            /// write locals, so every worker can share one Plan.
            /// </summary>
            public Plan(int seed, Vector3 pole, Vector3 heart)
            {
                this.pole = pole.normalized; this.heart = heart.normalized;
                round = Vector3.Cross(this.pole, this.heart).normalized;
                // The noise's permutation and offset, from the seed.
                System.Random rng = new System.Random(seed * 7919 + 13);
                int[] src = new int[256];
                for (int i = 0; i < 256; i++) src[i] = i;
                // A Fisher–Yates shuffle of 0 to 255.
                for (int i = 255; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    int saved = src[i]; src[i] = src[j]; src[j] = saved;
                }
                for (int i = 0; i < 512; i++) perm[i] = src[i & 255];
                shift = (float)rng.NextDouble() * 50f;
                // The clouds: most along the galaxy's band, gathered about its heart.
                int sweeps = 7 + rng.Next(3);
                for (int i = 0; i < sweeps; i++)
                {
                    // spot is the angle along the band from the heart, Gaussian with spread 1.3
                    // radians, so band clouds crowd near the heart; lift tilts them off the plane
                    // by about 0.13 along the pole.
                    float spot = Gauss(rng) * 1.3f, lift = Gauss(rng) * 0.13f;
                    if (i >= sweeps - 2)
                    {
                        // ...and the last two anywhere around the galaxy's plane, a little
                        // further off it.
                        spot = (float)(rng.NextDouble() * 2d * Math.PI);
                        lift = Gauss(rng) * 0.35f;
                    }
                    Vector3 at = (heart * Mathf.Cos(spot) + round * Mathf.Sin(spot)
                        + this.pole * lift).normalized;
                    // Cloud 1 is always the ring nebula, so every sky has exactly one among its
                    // band clouds; the others are blue 30% of the time and warm otherwise.
                    int kind = i == 1 ? 2 : rng.NextDouble() < 0.3 ? 1 : 0;
                    Cloud cloud = new Cloud { At = at, Kind = kind, Twist = (float)rng.NextDouble() * 20f };
                    Frame(at, rng, out cloud.A, out cloud.B);
                    // Wide is the cloud's size as a tangent of the angle from its centre. For
                    // non-ring clouds, draws of 0.5 and 0.4 give t 0.2 and Wide 0.124; the first
                    // cloud gets 0.15 more, so 0.1495.
                    cloud.Wide = kind == 2 ? Mathf.Lerp(0.04f, 0.075f, (float)rng.NextDouble())
                        : Mathf.Lerp(0.09f, 0.26f, (float)(rng.NextDouble() * rng.NextDouble()) + 0.15f * (i == 0 ? 1f : 0f));
                    cloud.Bright = Mathf.Lerp(0.5f, 1f, (float)rng.NextDouble()) * (kind == 2 ? 1.1f : 1f);
                    if (kind == 0) // a warm-hearted nebula with a teal or blue edge
                    {
                        cloud.Heart = new Color(1f, Mathf.Lerp(0.16f, 0.36f, (float)rng.NextDouble()), Mathf.Lerp(0.22f, 0.5f, (float)rng.NextDouble()));
                        cloud.Edge = rng.NextDouble() < 0.5 ? new Color(0.2f, 0.75f, 0.85f) : new Color(0.3f, 0.45f, 1f);
                    }
                    else if (kind == 1) // a faint blue cloud
                    { cloud.Heart = new Color(0.45f, 0.62f, 1f); cloud.Edge = new Color(0.25f, 0.35f, 0.8f); }
                    else // a ring nebula, teal within and red at its rim
                    { cloud.Heart = new Color(0.25f, 0.9f, 0.75f); cloud.Edge = new Color(1f, 0.3f, 0.25f); }
                    clouds.Add(cloud);
                }
                // A few far galaxies, away from the galaxy's plane.
                int far = 2 + rng.Next(2);
                for (int i = 0; i < far; i++)
                {
                    Vector3 at; do { at = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)).normalized; }
                    while (Mathf.Abs(Vector3.Dot(at, this.pole)) < 0.45f);
                    // Thin squashes the second axis to 25–80% of Wide, so galaxies appear as
                    // tilted ellipses.
                    Far galaxy = new Far { At = at, Wide = Mathf.Lerp(0.012f, 0.03f, (float)rng.NextDouble()),
                        Thin = Mathf.Lerp(0.25f, 0.8f, (float)rng.NextDouble()) };
                    Frame(at, rng, out galaxy.A, out galaxy.B);
                    galaxy.Tint = Color.Lerp(new Color(1f, 0.9f, 0.75f), new Color(0.75f, 0.85f, 1f), (float)rng.NextDouble());
                    fars.Add(galaxy);
                }
                // The scattered stars: one in five clustered about a cloud, the rest
                // anywhere, over half of those drawn towards the galaxy's plane. Most are
                // faint; their colours run from warm orange to pale blue.
                for (int i = 0; i < 520; i++)
                {
                    Vector3 at;
                    // Every fifth star, 104 of the 520, clusters about a randomly chosen cloud,
                    // spread at 0.6 of its Wide.
                    if (i % 5 == 0 && clouds.Count > 0)
                    {
                        Cloud cloud = clouds[rng.Next(clouds.Count)];
                        at = (cloud.At + (cloud.A * Gauss(rng) + cloud.B * Gauss(rng)) * cloud.Wide * 0.6f).normalized;
                    }
                    else
                    {
                        at = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)).normalized;
                        // 55% of the rest lose 80% of their component along the pole, pulling them
                        // towards the plane.
                        if (rng.NextDouble() < 0.55)
                        { at = (at - this.pole * (Vector3.Dot(at, this.pole) * 0.8f)).normalized; }
                    }
                    double j = rng.NextDouble();
                    // 12% orange, 18% warm yellow, 30% near-white, 26% pale blue and 14% blue.
                    Color tone = j < 0.12 ? new Color(1f, 0.62f, 0.4f)
                        : j < 0.3 ? new Color(1f, 0.85f, 0.62f)
                        : j < 0.6 ? new Color(1f, 0.97f, 0.92f)
                        : j < 0.86 ? new Color(0.8f, 0.88f, 1f)
                        : new Color(0.62f, 0.75f, 1f);
                    // The fifth power makes most stars faint: a draw of 0.5 gives 0.03, so Bright
                    // 0.225 and Wide about 0.00074; only draws above 0.87 reach half brightness.
                    float bright = Mathf.Pow((float)rng.NextDouble(), 5f);
                    stars.Add(new Star { At = at, Tint = tone, Bright = 0.2f + 0.8f * bright, Wide = 0.0007f + 0.0012f * bright });
                }
            }

            static float Gauss(System.Random rng)
            {
                // Box–Muller: u = 1 - NextDouble lies in (0,1], so the logarithm is never taken of
                // zero.
                double u = 1 - rng.NextDouble(), v = rng.NextDouble();
                return (float)(Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v));
            }

            static void Frame(Vector3 at, System.Random rng, out Vector3 a, out Vector3 b)
            {
                Vector3 random = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng));
                // a comes from crossing at with a random vector, and b = at × a, giving two unit
                // axes at right angles to at and each other, turned to a random angle about at.
                a = Vector3.Cross(at, random).normalized;
                b = Vector3.Cross(at, a);
            }

            /// <summary>
            /// Quintic smoothstep: 0 at 0 and 1 at 1, with flat first and second derivatives at
            /// both ends, so lattice seams don't show.
            /// </summary>
            static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }

            static float Grad(int hash, float x, float y, float z)
            {
                // The low four bits pick one of twelve cube-edge gradients (four repeat to fill
                // sixteen), whose dot with the offset is made by adding or subtracting two
                // coordinates.
                int h = hash & 15;
                float u = h < 8 ? x : y, v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
                return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
            }

            // Perlin noise in three dimensions, on the seeded permutation.
            float Noise(float x, float y, float z)
            {
                int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y), zi = (int)Math.Floor(z);
                x -= xi; y -= yi; z -= zi;
                // The &255 wraps lattice coordinates, so the field repeats every 256 units.
                xi &= 255; yi &= 255; zi &= 255;
                float u = Fade(x), v = Fade(y), w = Fade(z);
                int a = perm[xi] + yi, aa = perm[a] + zi, ab = perm[a + 1] + zi,
                    b = perm[xi + 1] + yi, ba = perm[b] + zi, bb = perm[b + 1] + zi;
                // A trilinear blend of the eight corners' gradients with the faded weights; the
                // result is 0 at every lattice point and stays roughly between -1 and 1.
                float low = Mathf.Lerp(
                    Mathf.Lerp(Grad(perm[aa], x, y, z), Grad(perm[ba], x - 1, y, z), u),
                    Mathf.Lerp(Grad(perm[ab], x, y - 1, z), Grad(perm[bb], x - 1, y - 1, z), u), v);
                float high = Mathf.Lerp(
                    Mathf.Lerp(Grad(perm[aa + 1], x, y, z - 1), Grad(perm[ba + 1], x - 1, y, z - 1), u),
                    Mathf.Lerp(Grad(perm[ab + 1], x, y - 1, z - 1), Grad(perm[bb + 1], x - 1, y - 1, z - 1), u), v);
                return Mathf.Lerp(low, high, w);
            }

            // Summed octaves of noise, averaged by their weights.
            float Billows(Vector3 p, int octaves)
            {
                float sum = 0f, scale = 1f, top = 0f;
                for (int i = 0; i < octaves; i++)
                {
                    // Each octave's frequency rises by 2.03 and its weight falls as 1/scale; with
                    // three octaves the weights are 1, 0.49 and 0.24, and dividing by their sum of
                    // about 1.74 keeps the noise's range.
                    sum += Noise(p.x * scale + shift, p.y * scale - shift, p.z * scale + 2 * shift) / scale;
                    top += 1f / scale;
                    scale *= 2.03f;
                }
                return sum / top;
            }

            // Ridged octaves, squared: sharp strands where the noise crosses zero.
            float Threads(Vector3 p, int octaves)
            {
                float sum = 0f, scale = 1f, top = 0f;
                for (int i = 0; i < octaves; i++)
                {
                    // ridge is 1 where the noise is zero and falls to 0 once |noise| reaches about
                    // 0.45; squaring keeps only the narrow strands near zero.
                    float ridge = 1f - Mathf.Abs(Noise(p.x * scale - shift, p.y * scale + 3 * shift, p.z * scale + shift)) * 2.2f;
                    sum += Mathf.Max(0f, ridge) * Mathf.Max(0f, ridge) / scale;
                    top += 1f / scale;
                    scale *= 2.1f;
                }
                return sum / top;
            }

            // The light of the clouds and far galaxies in one direction, as red, green
            // and blue. Each cloud is read in its own frame, bent by noise.
            Vector3 At(Vector3 d)
            {
                float r = 0f, g = 0f, b = 0f;
                for (int s = 0; s < clouds.Count; s++)
                {
                    Cloud cloud = clouds[s];
                    float front = Vector3.Dot(d, cloud.At);
                    // Clouds centred more than 60 degrees away are skipped.
                    if (front < 0.5f) continue;
                    // Projects the direction onto the plane touching the sphere at the cloud's
                    // centre, in units of Wide along its two axes; wide is the squared radius, and
                    // past 6.5 (radius about 2.55) the cloud gives nothing.
                    float over = Vector3.Dot(d, cloud.A) / (front * cloud.Wide);
                    float around = Vector3.Dot(d, cloud.B) / (front * cloud.Wide);
                    float wide = over * over + around * around;
                    if (wide > 6.5f) continue;
                    // Twist moves each cloud to its own patch of the shared noise, and bend then
                    // warps the coordinates by up to 1.6 units so shapes are not round.
                    Vector3 p = new Vector3(over * 1.3f + cloud.Twist, around * 1.3f - cloud.Twist, cloud.Twist * 0.37f);
                    Vector3 bend = new Vector3(Billows(p * 0.7f + new Vector3(7.1f, 0, 0), 3),
                        Billows(p * 0.7f + new Vector3(0, 3.3f, 0), 3), 0f);
                    p += bend * 1.6f;
                    if (cloud.Kind == 2) // a ring nebula: a thin, uneven shell of stranded light
                    {
                        float ring = (Mathf.Sqrt(wide) + 0.3f * bend.x + 0.14f * bend.y);
                        // shell peaks where the warped radius is 1: at 1.1 it is about 0.61, at
                        // 1.3 about 0.011, and below 0.002, roughly 0.35 off, the cloud is
                        // skipped.
                        float shell = Mathf.Exp(-(ring - 1f) * (ring - 1f) / 0.02f);
                        if (shell < 0.002f) continue;
                        float round = Mathf.Atan2(around, over);
                        Vector3 rim = new Vector3(Mathf.Cos(round) * 1.7f + cloud.Twist, Mathf.Sin(round) * 1.7f - cloud.Twist, cloud.Twist * 0.61f);
                        float tone = Mathf.Clamp01(Billows(rim, 3) * 2.6f + 0.35f);
                        // One side of the ring glows more than the other.
                        float radius = Mathf.Max(0.2f, Mathf.Sqrt(wide));
                        // The side facing the fixed unit vector (0.8, 0.6) gets full strength and
                        // the opposite side 0.3.
                        float facing = 0.3f + 0.7f * Mathf.Clamp01(0.5f + 0.5f * (over * 0.8f + around * 0.6f) / radius);
                        float strand = Threads(p * 1.6f, 3);
                        float light = shell * tone * facing * (strand * strand * 1.6f + 0.12f) * 0.42f * cloud.Bright;
                        // blend runs from the teal Heart inside to the red Edge: 0 at ring 0.95,
                        // full by 1.2, shaken by strand noise.
                        float blend = Mathf.Clamp01(Mathf.Clamp01((ring - 0.95f) * 4f) + 0.5f * (Threads(p * 2.3f + new Vector3(5, 9, 1), 2) - 0.4f));
                        r += light * Mathf.Lerp(cloud.Heart.r, cloud.Edge.r, blend);
                        g += light * Mathf.Lerp(cloud.Heart.g, cloud.Edge.g, blend);
                        b += light * Mathf.Lerp(cloud.Heart.b, cloud.Edge.b, blend);
                        continue;
                    }
                    // A lumpy body fading out from the middle, ribbed with strands and
                    // cleared away in patches; its edge colour shows where it is thin.
                    float falls = Mathf.Exp(-wide / 1.5f);
                    // body lights only where the noise exceeds -0.03, saturating quickly, and
                    // fades with radius through falls.
                    float body = Mathf.Clamp01((Billows(p, 6) + 0.03f) * 3.1f) * falls;
                    if (body <= 0.002f) continue;
                    float ribs = Threads(p * 1.7f + new Vector3(11, 5, 2), 4);
                    // soak clears patches: it is 1 where the clearing noise is below about -0.08
                    // and 0 above about 0.30.
                    float soak = Mathf.Clamp01(1.25f - 2.6f * Mathf.Clamp01(Billows(p * 1.9f + new Vector3(31, 17, 0), 4) + 0.18f));
                    float dense = body * body;
                    float glow = (body * 0.4f + dense * 0.5f + body * ribs * 0.14f) * soak * 0.095f * cloud.Bright;
                    // Edge colour where body is at most about 0.08, heart colour once body reaches
                    // about 0.61.
                    float hue = Mathf.Clamp01(1.15f - body * 1.9f);
                    r += glow * Mathf.Lerp(cloud.Heart.r, cloud.Edge.r, hue);
                    g += glow * Mathf.Lerp(cloud.Heart.g, cloud.Edge.g, hue);
                    b += glow * Mathf.Lerp(cloud.Heart.b, cloud.Edge.b, hue);
                    // A warm white core where the cloud is densest.
                    float kernel = dense * dense * dense * 0.04f * cloud.Bright * soak;
                    r += kernel;
                    g += kernel * 0.9f;
                    b += kernel * 0.85f;
                }
                for (int f = 0; f < fars.Count; f++)
                {
                    Far galaxy = fars[f];
                    float front = Vector3.Dot(d, galaxy.At);
                    // Far galaxies are small: directions more than about 11.5 degrees away are
                    // skipped, as is anything past squared radius 12 in their squashed frame.
                    if (front < 0.98f) continue;
                    float over = Vector3.Dot(d, galaxy.A) / (front * galaxy.Wide);
                    float around = Vector3.Dot(d, galaxy.B) / (front * galaxy.Wide * galaxy.Thin);
                    float wide = over * over + around * around;
                    if (wide > 12f) continue;
                    // Two spiral arms winding outward with radius, modulating between 0.5 and 1.
                    float gap = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.Atan2(around, over) + 2.2f * Mathf.Sqrt(wide));
                    // A tight core plus a faint exponential disc that carries the arms.
                    float glow = Mathf.Exp(-wide * 6f) * 0.3f + Mathf.Exp(-Mathf.Sqrt(wide) * 1.6f) * 0.09f * gap;
                    r += glow * galaxy.Tint.r; g += glow * galaxy.Tint.g; b += glow * galaxy.Tint.b;
                }
                return new Vector3(r, g, b);
            }

            // One face's picture: the sky by direction at each pixel, then the stars
            // added as soft points where they cross the face's plane, then gamma-encoded
            // to 8 bits with a little dither.
            public Color32[] Draw(Vector3 corner, Vector3 across, Vector3 up, int size)
            {
                Vector3[] pixel = new Vector3[size * size];
                for (int r = 0; r < size; r++)
                    for (int c = 0; c < size; c++)
                        pixel[c + r * size] = At((corner + across * ((c + 0.5f) / size) + up * ((r + 0.5f) / size)).normalized);
                Vector3 normal = Vector3.Cross(across, up).normalized;
                float offset = Vector3.Dot(normal, corner);
                // offset is the face plane's distance from the sky's centre; flipping keeps it
                // positive with the normal pointing outwards.
                if (offset < 0f) { normal = -normal; offset = -offset; }
                float foot = across.sqrMagnitude, tall = up.sqrMagnitude;
                // One pixel's width, as an angle seen from the middle; a star is never
                // drawn narrower than 0.6 of a pixel.
                float flat = Mathf.Sqrt(foot) / size / Mathf.Max(offset, 0.0001f);
                foreach (Star star in stars)
                {
                    float dot = Vector3.Dot(star.At, normal);
                    // Stars more than about 72 degrees off the face's normal are skipped.
                    if (dot < 0.3f) continue;
                    // Scaling the star's direction until it meets the face's plane gives its point
                    // there; ax and dn are fractions along the two edges, taken as if the edges
                    // were at right angles.
                    Vector3 lays = star.At * (offset / dot) - corner;
                    float ax = Vector3.Dot(lays, across) / foot, dn = Vector3.Dot(lays, up) / tall;
                    // A 2% margin past each edge lets stars just across a seam still spill their
                    // glow onto this face.
                    if (ax < -0.02f || ax > 1.02f || dn < -0.02f || dn > 1.02f) continue;
                    float span = Mathf.Max(star.Wide / flat, 0.6f);
                    // Pixels are drawn five spans out each way, so 3 for the smallest span.
                    int reach = Mathf.CeilToInt(span * 5f);
                    int col = Mathf.FloorToInt(ax * size), row = Mathf.FloorToInt(dn * size);
                    for (int r = row - reach; r <= row + reach; r++)
                    {
                        if (r < 0 || r >= size) continue;
                        for (int c = col - reach; c <= col + reach; c++)
                        {
                            if (c < 0 || c >= size) continue;
                            float x = c + 0.5f - ax * size, y = r + 0.5f - dn * size;
                            float d = (x * x + y * y) / (span * span);
                            // A Gaussian core scaled by Bright plus a wider halo scaled by Bright
                            // squared, so only bright stars show halos; pixels under 0.004 are
                            // left alone.
                            float flux = Mathf.Exp(-d * 1.4f) * star.Bright + Mathf.Exp(-Mathf.Sqrt(d) * 1.5f) * 0.1f * star.Bright * star.Bright;
                            if (flux < 0.004f) continue;
                            Vector3 was = pixel[c + r * size];
                            pixel[c + r * size] = new Vector3(
                                was.x + flux * star.Tint.r, was.y + flux * star.Tint.g, was.z + flux * star.Tint.b);
                        }
                    }
                }
                Color32[] dots = new Color32[size * size];
                // Xorshift dither seeded from the face's corner so faces differ; the long product
                // is cut to its low 32 bits, and the |1 keeps the state off zero, where xorshift
                // would stay stuck.
                uint noise = (uint)(corner.GetHashCode() * 2654435761L) | 1u;
                for (int i = 0; i < dots.Length; i++)
                {
                    noise ^= noise << 13; noise ^= noise >> 17; noise ^= noise << 5;
                    // Up to half an 8-bit step either way, breaking up banding in faint gradients.
                    float uneven = ((noise & 1023) / 1023f - 0.5f) / 255f;
                    Vector3 light = pixel[i];
                    dots[i] = new Color32(Show(light.x, uneven), Show(light.y, uneven), Show(light.z, uneven), 255);
                }
                return dots;
            }

            static byte Show(float light, float uneven)
            { return (byte)Mathf.Clamp(Mathf.RoundToInt((Mathf.Pow(Mathf.Max(0f, light), 1f / 2.2f) + uneven) * 255f), 0, 255); }

            /// <summary>
            /// At is the centre and A and B its axes; Kind is 0 warm, 1 blue, 2 ring; Twist offsets
            /// its noise.
            /// </summary>
            struct Cloud { public Vector3 At, A, B; public float Wide, Bright; public int Kind; public Color Heart, Edge; public float Twist; }
            struct Far { public Vector3 At, A, B; public float Wide, Thin; public Color Tint; }
            struct Star { public Vector3 At; public Color Tint; public float Bright, Wide; }
        }
    }
}
