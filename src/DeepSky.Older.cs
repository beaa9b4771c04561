using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace NaturalLight
{
    // ------------------------------------------------------------------------
    // THE GALAXY IN THE SKY.
    //
    //   The game draws the sky itself: an inverted box round the camera with
    // six faces, each with a fixed picture on it.  This lays a copy of each
    // face over the game's own, with a picture of its own drawn additively:
    // a handful of galaxies gathered along the band the game's sky already
    // shows, a few small ones away from it, and a scatter of stars.
    //
    //   The pictures are worked out on worker threads from a seeded plan, so
    // the same seed always gives the same sky, and their glow follows how
    // bright the game draws its own galaxy.
    // ------------------------------------------------------------------------
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class DeepSky : MonoBehaviour
    {
        const int Size = 1024;

        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        static readonly MaterialPropertyBlock mine = new MaterialPropertyBlock();

        // What the deep sky is doing, empty when there is nothing to say.
        public static string Report = "";

        readonly List<Face> faces = new List<Face>();
        GalaxyCubeControl sky;
        Material ink;
        // Counted up by the worker threads as each face is drawn.
        volatile int made;
        bool working;
        bool applied;
        float brightest;
        int seedMade = -1;

        private sealed class Face
        {
            public string Name;
            public Renderer Its;
            public Vector3 Corner, Across, Up;     // the game's square, in the mesh's own rotated space
            public Color32[] Dots;                  // made on its own and added while the game draws its first frames
            public Texture2D Picture;               // its own copy, so the game's own sky is never touched
            public GameObject Added;
            public Renderer Shown;
        }

        // ------------------------------------------------------------ lifecycle

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
            Daylight.Setup();
        }

        void OnDestroy()
        {
            foreach (var f in faces)
            {
                if (f.Shown != null) Destroy(f.Shown.sharedMaterial);
                if (f.Added != null) Destroy(f.Added);
                if (f.Picture != null) Destroy(f.Picture);
            }
            if (ink != null) Destroy(ink);
        }

        void Update()
        {
            GalaxyCubeControl now = GalaxyCubeControl.Instance;
            bool want = Daylight.Deep != null && (bool)Daylight.Deep && Daylight.On;
            int seed = Daylight.SkySeed != null ? Mathf.RoundToInt((float)Daylight.SkySeed) : 7;

            if (now == null || !want)
            {
                Show(false);
                Report = "";
                return;
            }

            if (now != sky || seed != seedMade)
            {
                if (!working)
                {
                    foreach (var f in faces)
                    {
                        // A new galaxy over the old one, if KSP adds another.
                        if (f.Shown != null) Destroy(f.Shown.sharedMaterial);
                        if (f.Added != null) Destroy(f.Added);
                        if (f.Picture != null) Destroy(f.Picture);
                    }
                    faces.Clear();

                    sky = now;
                    seedMade = seed;
                    applied = false;
                    made = 0;
                    if (!Measure()) { sky = null; return; }

                    // The pictures are drawn on worker threads while the
                    // game goes on, one face each.
                    working = true;
                    Vector3 pole, heart;
                    Band(out pole, out heart);          // the band the game's own sky lays down
                    var plan = new Plan(seed, pole, heart);
                    foreach (var f in faces)
                    {
                        var one = f;
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try { one.Dots = plan.Draw(one.Corner, one.Across, one.Up, Size); }
                            catch (Exception) { one.Dots = new Color32[Size * Size]; }
                            Interlocked.Increment(ref made);
                        });
                    }
                }
            }

            if (working && made >= faces.Count)
            {
                working = false;
                Attach();
                applied = true;
            }

            if (!applied) { Report = "The deep sky is being worked out."; return; }
            Show(true);
            // Each face glows as brightly as the game draws its own galaxy
            // there, against the brightest the game has drawn it so far.
            float drawn = Mathf.Max(sky.maxGalaxyColor.r,
                            Mathf.Max(sky.maxGalaxyColor.g, sky.maxGalaxyColor.b));
            brightest = Mathf.Max(brightest, drawn);
            float skyGlow = Daylight.SkyGlow != null ? (float)Daylight.SkyGlow : 1f;
            foreach (var f in faces)
            {
                if (f.Its == null || f.Shown == null) continue;
                f.Its.GetPropertyBlock(block);
                Color drew = block.isEmpty ? sky.maxGalaxyColor : block.GetColor("_Color");
                float tonality = brightest > 1e-4f
                    ? Mathf.Clamp01(Mathf.Max(drew.r, Mathf.Max(drew.g, drew.b)) / brightest)
                    : 1f;
                float intensity = 0.5f * tonality * 0.8f * skyGlow;
                mine.SetColor("_TintColor", new Color(intensity, intensity, intensity, 0.5f));
                f.Shown.SetPropertyBlock(mine);
            }
            Report = "";
        }

        void Show(bool on)
        {
            foreach (var f in faces)
                if (f.Shown != null && f.Shown.enabled != on) f.Shown.enabled = on;
        }

        // --------------------------------------------------------------- seeing

        // Take three corners of each of the game's own squares, in the space
        // of its own mesh (vertex data, so whatever the faces are rotated by).
        bool Measure()
        {
            foreach (var r in sky.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.name.StartsWith("Natural Light")) continue;
                var mf = r.GetComponent<MeshFilter>();
                var m = mf != null ? mf.sharedMesh : null;
                if (m == null || !m.isReadable || m.vertexCount < 4) continue;

                var vs = m.vertices;
                var uv = m.uv;
                if (uv == null || uv.Length != vs.Length) continue;

                int a = 0, b = 0, c = 0;
                for (int i = 1; i < vs.Length; i++)
                {
                    if ((uv[i] - new Vector2(0, 0)).sqrMagnitude < (uv[a] - new Vector2(0, 0)).sqrMagnitude) a = i;
                    if ((uv[i] - new Vector2(1, 0)).sqrMagnitude < (uv[b] - new Vector2(1, 0)).sqrMagnitude) b = i;
                    if ((uv[i] - new Vector2(0, 1)).sqrMagnitude < (uv[c] - new Vector2(0, 1)).sqrMagnitude) c = i;
                }

                // Into the shared sky's own space, so the mesh's rotation and
                // the shared object's position both drop out.
                Vector3 p = sky.transform.InverseTransformPoint(r.transform.TransformPoint(vs[a]));
                Vector3 q = sky.transform.InverseTransformPoint(r.transform.TransformPoint(vs[b]));
                Vector3 s = sky.transform.InverseTransformPoint(r.transform.TransformPoint(vs[c]));

                faces.Add(new Face { Name = r.name, Its = r, Corner = p, Across = q - p, Up = s - p });
            }
            return faces.Count > 0;
        }

        // --------------------------------------------------------- the galaxy band

        // Find the band the game's own sky is brightest along: its pole, and
        // the way within it that holds the most light, read off a small copy
        // of each face's picture.
        void Band(out Vector3 pole, out Vector3 heart)
        {
            pole = Vector3.up;
            heart = Vector3.forward;           // until the data says otherwise

            try
            {
                // The light of each sample and the direction it lies in, from
                // the centre of the sky's box through that point of the face.
                var dirs = new List<Vector3>();
                var lights = new List<float>();
                foreach (var f in faces)
                {
                    var tex = f.Its.sharedMaterial != null && f.Its.sharedMaterial.HasProperty("_MainTex")
                        ? f.Its.sharedMaterial.mainTexture : null;
                    if (tex == null) continue;

                    const int steps = 24;
                    RenderTexture rt = RenderTexture.GetTemporary(steps, steps, 0, RenderTextureFormat.ARGB32);
                    RenderTexture old = RenderTexture.active;
                    Graphics.Blit(tex, rt);
                    RenderTexture.active = rt;
                    var small = new Texture2D(steps, steps, TextureFormat.RGBA32, false);
                    small.ReadPixels(new Rect(0, 0, steps, steps), 0, 0);
                    small.Apply();
                    RenderTexture.active = old;
                    RenderTexture.ReleaseTemporary(rt);

                    var pix = small.GetPixels32();
                    Destroy(small);
                    for (int y = 0; y < steps; y++)
                    {
                        for (int x = 0; x < steps; x++)
                        {
                            Color32 c = pix[x + y * steps];
                            Vector3 d = (f.Corner + f.Across * ((x + 0.5f) / steps) + f.Up * ((y + 0.5f) / steps)).normalized;
                            dirs.Add(d);
                            lights.Add((c.r + c.g + c.b) / (3f * 255f));
                        }
                    }
                }
                if (dirs.Count < 100) return;

                float mean = 0f;
                foreach (float l in lights) mean += l / lights.Count;

                // The axis the light above the mean lies least along is the
                // pole of the game's own band; random axes are tried for it.
                System.Random rng = new System.Random(12345);
                float bestSpread = float.MaxValue;
                for (int tries = 0; tries < 3000; tries++)
                {
                    Vector3 g = new Vector3((float)rng.NextDouble() * 2f - 1f,
                                            (float)rng.NextDouble() * 2f - 1f,
                                            (float)rng.NextDouble() * 2f - 1f);
                    if (g.sqrMagnitude < 0.01f || g.sqrMagnitude > 1f) continue;
                    g.Normalize();
                    // Excess light spread along this axis
                    float spread = 0f, sum = 0f;
                    for (int i = 0; i < dirs.Count; i++)
                    {
                        float d = lights[i] - mean;
                        if (d <= 0f) continue;
                        float along = Vector3.Dot(dirs[i], g);
                        spread += d * along * along;
                        sum += d;
                    }
                    if (sum > 0f && spread / sum < bestSpread) { bestSpread = spread / sum; pole = g; }
                }

                // Which way in its own plane faces the bright part of the sky:
                // the direction near the band that holds the most light above
                // the mean.
                Vector3 into = Vector3.zero;
                for (int i = 0; i < dirs.Count; i++)
                {
                    float d = lights[i] - mean;
                    if (d <= 0f) continue;
                    if (Mathf.Abs(Vector3.Dot(dirs[i], pole)) >= 0.3f) continue;
                    into += dirs[i] * d;
                }
                into = Vector3.ProjectOnPlane(into, pole);
                heart = into.sqrMagnitude > 1e-6f ? into.normalized : Vector3.Cross(pole, Vector3.right).normalized;

                Keystone.Kit.Log("Natural Light", "the galaxy's band in this sky: pole " + pole.ToString("F2") +
                    ", brightest towards " + heart.ToString("F2") +
                    " (bright dots lie " + bestSpread.ToString("F3") + " off the plane, where 0.333 is no band at all)");
            }
            catch (Exception e)
            {
                Keystone.Kit.Log("Natural Light", "could not read the game's sky to find the galaxy's band (" + e.Message +
                    "): the deep sky is laid out without it");
            }
        }

        // ------------------------------------------------------------ attaching

        void Attach()
        {
            var shader = Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive")
                      ?? Shader.Find("Particles/Additive");
            if (shader == null) { Keystone.Kit.Log("Natural Light", "no shader to add the deep sky with"); return; }
            if (ink == null) ink = new Material(shader);

            foreach (var f in faces)
            {
                if (f.Its == null || f.Dots == null) continue;

                var tex = new Texture2D(Size, Size, TextureFormat.RGB24, true);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "Natural Light deep sky " + f.Name;
                tex.anisoLevel = 2;
                f.Picture = tex;
                f.Picture.SetPixels32(f.Dots);
                f.Picture.Apply(true, true);
                f.Dots = null;

                // a copy of this face with its own picture, nudged in close,
                // and drawn additively -- which is what glow is.
                var copy = new GameObject("Natural Light deep sky " + f.Name) { layer = f.Its.gameObject.layer };
                copy.transform.SetParent(f.Its.transform, false);
                copy.transform.localScale = Vector3.one * 0.985f;

                copy.AddComponent<MeshFilter>().sharedMesh = f.Its.GetComponent<MeshFilter>().sharedMesh;
                var mr = copy.AddComponent<MeshRenderer>();
                mr.sharedMaterial = ink;
                mr.material.mainTexture = f.Picture;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                f.Added = copy;
                f.Shown = mr;
            }

            Keystone.Kit.Log("Natural Light", "the deep sky is laid over " + faces.Count + " faces of the game's sky");
        }

        // ============================================================ the picture

        // Both the galaxy's own light and every star in it are drawn
        // additively, which is what light is, and kept as a float image until
        // the end -- adding them as bytes would throw most of what lands on
        // each pixel away.
        private sealed class Plan
        {
            struct Cloud { public Vector3 At, A, B; public float Wide, Bright; public int Kind; public Color Heart, Edge; public float Twist; }
            struct Far { public Vector3 At, A, B; public float Wide, Thin; public Color Tint; }
            struct Star { public Vector3 At; public Color Tint; public float Bright, Wide; }

            readonly List<Cloud> clouds = new List<Cloud>();
            readonly List<Far> fars = new List<Far>();
            readonly List<Star> stars = new List<Star>();
            readonly Vector3 pole, heart, round;
            readonly int[] perm = new int[512];
            readonly float shift;

            public Plan(int seed, Vector3 pole, Vector3 heart)
            {
                // The game's own plane and the way it points "in".
                this.pole = pole.normalized;
                this.heart = heart.normalized;
                round = Vector3.Cross(this.pole, this.heart).normalized;

                var rng = new System.Random(seed * 7919 + 13);

                // A random permutation, so the noise is different for every
                // sky and the same on every rebuild of this one.
                int[] p = new int[256];
                for (int i = 0; i < 256; i++) p[i] = i;
                for (int i = 255; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    int t = p[i]; p[i] = p[j]; p[j] = t;
                }
                for (int i = 0; i < 512; i++) perm[i] = p[i & 255];
                shift = (float)rng.NextDouble() * 50f;

                // The galaxies, gathered along the game's own band round the
                // way it points in; the last two anywhere round it.
                int gal = 7 + rng.Next(3);
                for (int g = 0; g < gal; g++)
                {
                    float lon = Gauss(rng) * 1.3f;
                    float lat = Gauss(rng) * 0.13f;
                    if (g >= gal - 2) { lon = (float)(rng.NextDouble() * Math.PI * 2); lat = Gauss(rng) * 0.35f; }

                    Vector3 at = (heart * Mathf.Cos(lon) + round * Mathf.Sin(lon) + this.pole * lat).normalized;
                    int kind = g == 1 ? 2 : (rng.NextDouble() < 0.3 ? 1 : 0);    // 2 = a ring

                    var c = new Cloud { At = at, Kind = kind, Twist = (float)rng.NextDouble() * 20f };
                    Frame(at, rng, out c.A, out c.B);
                    c.Wide = kind == 2 ? Mathf.Lerp(0.04f, 0.075f, (float)rng.NextDouble())
                                       : Mathf.Lerp(0.09f, 0.26f, (float)(rng.NextDouble() * rng.NextDouble()) + 0.15f * (g == 0 ? 1f : 0f));
                    c.Bright = Mathf.Lerp(0.5f, 1f, (float)rng.NextDouble()) * (kind == 2 ? 1.1f : 1f);

                    // Colour in the middle and at the edge: ruddy going to
                    // blue, all blue, or a ring going from green to red.
                    if (kind == 0)
                    {
                        c.Heart = new Color(1f, Mathf.Lerp(0.16f, 0.36f, (float)rng.NextDouble()), Mathf.Lerp(0.22f, 0.5f, (float)rng.NextDouble()));
                        c.Edge = rng.NextDouble() < 0.5 ? new Color(0.2f, 0.75f, 0.85f) : new Color(0.3f, 0.45f, 1f);
                    }
                    else if (kind == 1)
                    {
                        c.Heart = new Color(0.45f, 0.62f, 1f);
                        c.Edge = new Color(0.25f, 0.35f, 0.8f);
                    }
                    else
                    {
                        c.Heart = new Color(0.25f, 0.9f, 0.75f);
                        c.Edge = new Color(1f, 0.3f, 0.25f);
                    }
                    clouds.Add(c);
                }

                // A few small far galaxies, away from the band.
                int few = 2 + rng.Next(2);
                for (int g = 0; g < few; g++)
                {
                    Vector3 at;
                    do { at = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)).normalized; }
                    while (Mathf.Abs(Vector3.Dot(at, this.pole)) < 0.45f);
                    var f = new Far { At = at, Wide = Mathf.Lerp(0.012f, 0.03f, (float)rng.NextDouble()), Thin = Mathf.Lerp(0.25f, 0.8f, (float)rng.NextDouble()) };
                    Frame(at, rng, out f.A, out f.B);
                    f.Tint = Color.Lerp(new Color(1f, 0.9f, 0.75f), new Color(0.75f, 0.85f, 1f), (float)rng.NextDouble());
                    fars.Add(f);
                }

                // The stars.  Most are faint and small; a few are bright and
                // wider.  One in five sits in a galaxy, and over half of the
                // rest are drawn in towards the band.
                for (int k = 0; k < 520; k++)
                {
                    Vector3 at;
                    if (k % 5 == 0 && clouds.Count > 0)
                    {
                        var c = clouds[rng.Next(clouds.Count)];
                        at = (c.At + (c.A * Gauss(rng) + c.B * Gauss(rng)) * c.Wide * 0.6f).normalized;
                    }
                    else
                    {
                        Vector3 v = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)).normalized;
                        if (rng.NextDouble() < 0.55) v = (v - this.pole * (Vector3.Dot(v, this.pole) * 0.8f)).normalized;
                        at = v;
                    }

                    double kt = rng.NextDouble();
                    Color tint = kt < 0.12 ? new Color(1f, 0.62f, 0.4f) :
                                 kt < 0.3  ? new Color(1f, 0.85f, 0.62f) :
                                 kt < 0.6  ? new Color(1f, 0.97f, 0.92f) :
                                 kt < 0.86 ? new Color(0.8f, 0.88f, 1f) : new Color(0.62f, 0.75f, 1f);

                    float dim = Mathf.Pow((float)rng.NextDouble(), 5f);
                    stars.Add(new Star { At = at, Tint = tint, Bright = 0.2f + 0.8f * dim, Wide = 0.0007f + 0.0012f * dim });
                }
            }

            static float Gauss(System.Random rng)
            {
                double u = 1.0 - rng.NextDouble();
                double v = rng.NextDouble();
                return (float)(Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2.0 * Math.PI * v));
            }

            static void Frame(Vector3 at, System.Random rng, out Vector3 a, out Vector3 b)
            {
                Vector3 t = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng));
                a = Vector3.Cross(at, t).normalized;
                b = Vector3.Cross(at, a);
            }

            // Perlin's improved noise, with a seeded permutation.
            static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }

            static float Grad(int hash, float x, float y, float z)
            {
                int h = hash & 15;
                float u = h < 8 ? x : y;
                float v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
                return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
            }

            float Noise(float x, float y, float z)
            {
                int X = (int)Math.Floor(x), Y = (int)Math.Floor(y), Z = (int)Math.Floor(z);
                x -= X; y -= Y; z -= Z;
                X &= 255; Y &= 255; Z &= 255;
                float u = Fade(x), v = Fade(y), w = Fade(z);
                int A = perm[X] + Y, AA = perm[A] + Z, AB = perm[A + 1] + Z;
                int B = perm[X + 1] + Y, BA = perm[B] + Z, BB = perm[B + 1] + Z;
                float n0 = Mathf.Lerp(Mathf.Lerp(Grad(perm[AA], x, y, z), Grad(perm[BA], x - 1, y, z), u),
                                      Mathf.Lerp(Grad(perm[AB], x, y - 1, z), Grad(perm[BB], x - 1, y - 1, z), u), v);
                float n1 = Mathf.Lerp(Mathf.Lerp(Grad(perm[AA + 1], x, y, z - 1), Grad(perm[BA + 1], x - 1, y, z - 1), u),
                                      Mathf.Lerp(Grad(perm[AB + 1], x, y - 1, z - 1), Grad(perm[BB + 1], x - 1, y - 1, z - 1), u), v);
                return Mathf.Lerp(n0, n1, w);
            }

            float Billows(Vector3 p, int octaves)
            {
                float value = 0f, freq = 1f, total = 0f;
                for (int o = 0; o < octaves; o++)
                {
                    value += Noise(p.x * freq + shift, p.y * freq - shift, p.z * freq + 2f * shift) / freq;
                    total += 1f / freq;
                    freq *= 2.03f;
                }
                return value / total;                    // about -1..1
            }

            // Narrow bright strands: the ridge of the same noise where it
            // crosses zero, worked as a distance from that crossing.
            float Threads(Vector3 p, int octaves)
            {
                float value = 0f, freq = 1f, total = 0f;
                for (int o = 0; o < octaves; o++)
                {
                    float r = 1f - Mathf.Abs(Noise(p.x * freq - shift, p.y * freq + 3f * shift, p.z * freq + shift)) * 2.2f;
                    value += Mathf.Max(0f, r) * Mathf.Max(0f, r) / freq;
                    total += 1f / freq;
                    freq *= 2.1f;
                }
                return value / total;
            }

            // Everything here is the light a direction carries from the
            // galaxies, as red, green and blue.
            Vector3 At(Vector3 d)
            {
                float r = 0f, g = 0f, b = 0f;

                for (int i = 0; i < clouds.Count; i++)
                {
                    var c = clouds[i];
                    float cos = Vector3.Dot(d, c.At);
                    if (cos < 0.5f) continue;
                    float u = Vector3.Dot(d, c.A) / (cos * c.Wide);
                    float v = Vector3.Dot(d, c.B) / (cos * c.Wide);
                    float rr = u * u + v * v;
                    if (rr > 6.5f) continue;

                    var q = new Vector3(u * 1.3f + c.Twist, v * 1.3f - c.Twist, c.Twist * 0.37f);
                    // the same point pushed about by the noise, so the shapes
                    // swirl rather than sit in a grid
                    var warp = new Vector3(Billows(q * 0.7f + new Vector3(7.1f, 0, 0), 3),
                                           Billows(q * 0.7f + new Vector3(0, 3.3f, 0), 3), 0f);
                    var w = q + warp * 1.6f;

                    if (c.Kind == 2)
                    {
                        float R = Mathf.Sqrt(rr) + 0.1f * warp.x;
                        float body = Mathf.Exp(-(R - 1f) * (R - 1f) / 0.012f);
                        float halo = Mathf.Exp(-rr / 0.45f) * 0.1f;
                        float grain = 0.55f + 1.1f * Threads(w * 1.4f, 3);
                        float light = (body * grain + halo) * 0.10f * c.Bright;
                        light += Mathf.Exp(-rr * 900f) * 0.5f;                        // the bright core
                        float t = Mathf.Clamp01((R - 0.9f) * 3f);
                        r += light * Mathf.Lerp(c.Heart.r, c.Edge.r, t);
                        g += light * Mathf.Lerp(c.Heart.g, c.Edge.g, t);
                        b += light * Mathf.Lerp(c.Heart.b, c.Edge.b, t);
                        continue;
                    }

                    float fade = Mathf.Exp(-rr / 1.5f);
                    float thick = Mathf.Clamp01((Billows(w, 6) + 0.03f) * 3.1f) * fade;
                    if (thick <= 0.002f) continue;

                    // clumps of light in beads, and a gap kept clear between
                    float beads = Threads(w * 1.7f + new Vector3(11f, 5f, 2f), 4);
                    float gap = Mathf.Clamp01(1.25f - 2.6f * Mathf.Clamp01(Billows(w * 1.9f + new Vector3(31f, 17f, 0f), 4) + 0.18f));

                    float soft = thick * thick;
                    float glow = (thick * 0.4f + soft * 0.5f + thick * beads * 0.14f) * gap * 0.095f * c.Bright;
                    // the edge takes the edge colour, the thick of it the heart's
                    float mix = Mathf.Clamp01(1.15f - thick * 1.9f);
                    r += glow * Mathf.Lerp(c.Heart.r, c.Edge.r, mix);
                    g += glow * Mathf.Lerp(c.Heart.g, c.Edge.g, mix);
                    b += glow * Mathf.Lerp(c.Heart.b, c.Edge.b, mix);
                    float heart = soft * soft * soft * 0.04f * c.Bright * gap;
                    r += heart; g += heart * 0.9f; b += heart * 0.85f;
                }

                for (int i = 0; i < fars.Count; i++)
                {
                    var f = fars[i];
                    float cos = Vector3.Dot(d, f.At);
                    if (cos < 0.98f) continue;
                    float u = Vector3.Dot(d, f.A) / (cos * f.Wide);
                    float v = Vector3.Dot(d, f.B) / (cos * f.Wide * f.Thin);
                    float rr = u * u + v * v;
                    if (rr > 12f) continue;
                    float a = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.Atan2(v, u) + 2.2f * Mathf.Sqrt(rr));
                    float light = Mathf.Exp(-rr * 6f) * 0.30f + Mathf.Exp(-Mathf.Sqrt(rr) * 1.6f) * 0.09f * a;
                    r += light * f.Tint.r; g += light * f.Tint.g; b += light * f.Tint.b;
                }

                return new Vector3(r, g, b);
            }

            // One face's picture: the galaxies' light, the stars added on
            // top, then into bytes.  Everything it writes is its own, so the
            // faces can be drawn at once on different threads.
            public Color32[] Draw(Vector3 corner, Vector3 across, Vector3 up, int size)
            {
                var light = new Vector3[size * size];
                Sky(light, corner, across, up, size);
                StarsInto(light, corner, across, up, size);
                return Dither(light, corner, size);
            }

            // The light of every pixel, through its centre.
            void Sky(Vector3[] light, Vector3 corner, Vector3 across, Vector3 up, int size)
            {
                for (int k = 0; k < size; k++)
                {
                    int row = k * size;
                    for (int m = 0; m < size; m++) light[m + row] = At((corner + across * ((m + 0.5f) / size) + up * ((k + 0.5f) / size)).normalized);
                }
            }

            // Every star, as a small round spot where it lands on the square,
            // as wide as the star is in pixels.
            void StarsInto(Vector3[] work, Vector3 corner, Vector3 across, Vector3 up, int size)
            {
                Vector3 facing = Vector3.Cross(across, up).normalized;
                float depth = Vector3.Dot(facing, corner);
                if (depth < 0f) { facing = -facing; depth = -depth; }
                float aa = across.sqrMagnitude, uu = up.sqrMagnitude;
                float scale = Mathf.Sqrt(aa) / size / Mathf.Max(depth, 1e-4f);  // angular width of a pixel

                foreach (var s in stars)
                {
                    float dv = Vector3.Dot(s.At, facing);
                    if (dv < 0.3f) continue;                  // only ever in front of the camera
                    Vector3 onPlane = s.At * (depth / dv) - corner;
                    float x = Vector3.Dot(onPlane, across) / aa, y = Vector3.Dot(onPlane, up) / uu;
                    if (x < -0.02f || x > 1.02f || y < -0.02f || y > 1.02f) continue;

                    float eff = Mathf.Max(s.Wide / scale, 0.6f);              // never narrower than 0.6 of a pixel
                    int reach = Mathf.CeilToInt(eff * 5f);
                    int posX = Mathf.FloorToInt(x * size), posY = Mathf.FloorToInt(y * size);
                    for (int v = posY - reach; v <= posY + reach; v++)
                    {
                        if (v < 0 || v >= size) continue;
                        for (int u = posX - reach; u <= posX + reach; u++)
                        {
                            if (u < 0 || u >= size) continue;
                            float dx = u + 0.5f - x * size, dy = v + 0.5f - y * size;
                            float rr = (dx * dx + dy * dy) / (eff * eff);
                            float light = Mathf.Exp(-rr * 1.4f) * s.Bright + Mathf.Exp(-Mathf.Sqrt(rr) * 1.5f) * 0.1f * s.Bright * s.Bright;
                            if (light < 0.004f) continue;
                            Vector3 c = work[u + v * size];
                            work[u + v * size] = new Vector3(c.x + light * s.Tint.r, c.y + light * s.Tint.g, c.z + light * s.Tint.b);
                        }
                    }
                }
            }

            // Out of a float image into the game's bytes, with gamma and a
            // little dither so that the faint glow does not band.
            static Color32[] Dither(Vector3[] light, Vector3 corner, int size)
            {
                var pix = new Color32[size * size];
                uint seed = (uint)(corner.GetHashCode() * 2654435761L) | 1u;
                for (int i = 0; i < pix.Length; i++)
                {
                    seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                    float u = (seed & 1023) / 1023f - 0.5f;
                    Vector3 c = light[i];
                    pix[i] = new Color32(Show(c.x, u / 255f), Show(c.y, u / 255f), Show(c.z, u / 255f), 255);
                }
                return pix;
            }

            const float gamma = 1f / 2.2f;

            static byte Show(float light, float uneven)
            {
                float v = Mathf.Pow(Mathf.Max(0f, light), gamma) + uneven;
                return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
            }
        }
    }
}
