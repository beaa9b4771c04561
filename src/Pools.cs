/*
 * Shared helpers for the light effects. OwnShader loads a named shader from an asset bundle in the
 * add-on's data folder and explains any failure in plain words; it also builds one triangle that
 * covers the screen. Pools makes two cached additive materials with procedural glow textures, and
 * builds ground-hugging meshes: Lay adds a grid draped over scenery by raycasts into caller-owned
 * lists, and can be called several times into the same lists; Make turns those lists into a Mesh;
 * Show places that mesh under a transform on layer 15.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalLight
{
    internal static class OwnShader
    {
        public static string Folder { get { return KSPUtil.ApplicationRootPath + "GameData/NaturalLight/PluginData/"; } }

        /// <summary>Load a named shader from a bundle, and say _why_ when the answer is none.</summary>
        public static Shader Load(string file, string name, string what, out string why)
        {
            why = "";
            try
            {
                // Under OpenGLCore the file the caller names is used; on every other device one
                // bundle for each platform, with anything that is neither the Windows nor the
                // Linux player taking the mac bundle.
                bool gl = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
                string each = "light-" + (Application.platform == RuntimePlatform.WindowsPlayer ? "windows"
                              : Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "mac") + ".bundle";
                string path = Folder + (gl ? file : each);

                if (!System.IO.File.Exists(path))
                {
                    // The message differs by case: with no GL there is simply no bundle for this
                    // device yet, while under GL the named file is missing.
                    why = !gl ? "there is no shader for " + what + " on " + SystemInfo.graphicsDeviceType + " yet"
                        : "the shader for " + what + " (GameData/NaturalLight/PluginData/" + file + ") is missing";
                    return null;
                }

                AssetBundle b = AssetBundle.LoadFromFile(path);
                if (b == null) { why = "the shader for " + what + " did not load"; return null; }
                Shader[] all = b.LoadAllAssets<Shader>();
                // Unload(false) releases the bundle but keeps the shaders already loaded from it,
                // so the returned shader stays usable.
                b.Unload(false);
                // Only a shader with the exact name that this graphics card supports is returned;
                // otherwise the reason is set below.
                foreach (Shader s in all)
                    if (s != null && s.name == name && s.isSupported) return s;

                why = "this graphics card cannot run the shader for " + what;
            }
            catch (System.Exception e) { why = "the shader for " + what + " did not load (" + e.Message + ")"; }
            return null;
        }

        /// <summary>One triangle that covers the whole screen.</summary>
        public static Mesh Sheet()
        {
            Mesh m = new Mesh { name = "Natural Light sheet" };
            // The square from -1 to 1 lies inside this triangle, because its long side runs
            // through (1, 1).
            m.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(3, -1, 0), new Vector3(-1, 3, 0) };
            m.triangles = new[] { 0, 1, 2 };
            return m;
        }
    }

    internal static class Pools
    {
        /// <summary>
        /// Smoothstep between a and b: 0 at or below a, 1 at or above b, and an S-curve between
        /// them; for example, Ramp(0.72, 1, 0.86) is 0.5.
        /// </summary>
        public static float Ramp(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Tries three shader names in order and returns null if none is found.
        /// </summary>
        public static Shader Additive() => Shader.Find("Legacy Shaders/Particles/Additive")
            ?? Shader.Find("Particles/Additive") ?? Shader.Find("KSP/Particles/Additive");


        /// <summary>
        /// Built on first use and then reused by every caller.
        /// </summary>
        private static Material round, spill;

        public static Material Round()
        {
            if (round != null) return round;
            Shader s = Additive();
            if (s == null) return null;

            // The texture is grey on opaque alpha, because the additive shader adds its colour to
            // what is behind.
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "Natural Light pool" };
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v run from -1 to 1 across the texture at pixel centres, and r is the
                    // distance from the centre.
                    float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // a bright core and a soft halo around it, faded out towards the rim
                    float core = 1f / Mathf.Pow(1f + r / 0.16f * (r / 0.16f), 1.5f);
                    float halo = Mathf.Exp(-r / 0.5f * (r / 0.5f));
                    // At r = 0 both terms are 1, so k is 1 (255); at r = 0.16 the core is 0.35 and
                    // the halo 0.90, so k is about 0.60 (153); at r of 1 or more, which includes
                    // the corners, the rim fade makes k 0.
                    float k = (0.55f * core + 0.45f * halo) * (1f - Ramp(0.72f, 1f, r));
                    byte v8 = (byte)Mathf.RoundToInt(255 * Mathf.Clamp01(k));
                    px[x + y * 128] = new Color32(v8, v8, v8, 255);
                }
            t.SetPixels32(px);
            // Builds the mipmaps and then frees the CPU copy of the pixels, which are not needed
            // after upload.
            t.Apply(true, true);

            round = new Material(s) { mainTexture = t, name = "Natural Light pool" };
            return round;
        }

        /// <summary>A light thrown along the ground, brightest near its source and fading along its length.</summary>
        public static Material Spill()
        {
            if (spill != null) return spill;
            Shader s = Additive();
            if (s == null) return null;

            // 64 texels across and 128 along, with the source at v = 0.
            Texture2D t = new Texture2D(64, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "Natural Light spill" };
            Color32[] px = new Color32[64 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++)
                {
                    float across = (x + 0.5f) / 64f, along = (y + 0.5f) / 128f;
                    // soft edges across, and along: a quick rise, then an exponential fall to nothing at the far end
                    float acrossFade = Ramp(0f, 0.3f, across) * (1f - Ramp(0.7f, 1f, across));
                    // Across, only the middle 0.4 is at full strength; along, for example, at 0.5
                    // the value is exp(-1.3), about 0.27, and it reaches zero at the far end.
                    float alongFade = Ramp(0f, 0.06f, along) * Mathf.Exp(-2.6f * along) * (1f - Ramp(0.65f, 1f, along));
                    byte v8 = (byte)Mathf.RoundToInt(255 * Mathf.Clamp01(acrossFade * alongFade));
                    px[x + y * 64] = new Color32(v8, v8, v8, 255);
                }
            t.SetPixels32(px);
            t.Apply(true, true);

            spill = new Material(s) { mainTexture = t, name = "Natural Light spill" };
            return spill;
        }

        /// <summary>How far off the ground a card hangs: 35 cm.</summary>
        public static float Lift = 0.35f;

        /// <summary>A grid of cells laid over the ground under the quad a-b-c-d, faded where the ground leaves the level.</summary>
        public static void Lay(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 up,
            int cells, Matrix4x4 toLocal, float level,
            List<Vector3> corners, List<Vector2> uvs, List<Color> colours, List<int> triangles,
            float strength = 1f)
        {
            // The lists may already hold other grids, so new triangle indices are offset by the
            // vertices already present.
            int first = corners.Count;
            // n vertices per side; for example, cells = 4 gives a 5 × 5 grid and 16 cells.
            int n = cells + 1;
            Vector3[] grid = new Vector3[n * n];
            float[] height = new float[n * n];
            bool[] hit = new bool[n * n];

            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float u = (float)i / cells, v = (float)j / cells;

                    // bilinear across the face, so a sloped road lays a sloped card
                    Vector3 p = Vector3.Lerp(Vector3.Lerp(a, b, u), Vector3.Lerp(d, c, u), v);
                    // u runs from a to b on the first edge and from d to c on the opposite one, so
                    // a-b-c-d go round the quad.
                    grid[i + j * n] = p;

                    // Each ray starts 6 m above the grid point and reaches 30 m down, and can only
                    // hit layer 15.
                    if (Physics.Raycast(p + up * 6f, -up, out RaycastHit ground, 30f, 1 << 15, QueryTriggerInteraction.Ignore))  // scenery only
                    {
                        height[i + j * n] = Vector3.Dot(ground.point, up);
                        hit[i + j * n] = true;
                    }
                }

            // no level given: take the highest ground around the centre
            if (float.IsNaN(level))
            {
                // its eight neighbours, so one stray hit does not flood a whole pool
                int k = cells / 2;
                // Example: with cells = 4 the centre vertex is (2, 2), and the highest hit among
                // (1..3, 1..3), excluding (2, 2) itself, becomes the level.
                for (int j = k - 1; j <= k + 1; j++)
                    for (int i = k - 1; i <= k + 1; i++)
                    {
                        if (i < 0 || j < 0 || i >= n || j >= n || (i == k && j == k) || !hit[i + j * n]) continue;
                        level = float.IsNaN(level) ? height[i + j * n] : Mathf.Max(level, height[i + j * n]);
                    }
                // With no hit near the centre nothing is added, and the lists are left as they
                // were.
                if (float.IsNaN(level)) return;
            }

            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = i + j * n;
                    Vector3 p = grid[k];
                    float alpha = 0f;
                    if (hit[k])
                    {
                        // Ground above the level is full up to 0.6 m and gone at 1.4 m; ground
                        // below is full down to 3 m and gone at 5 m; for example, a rise of 1 m or
                        // a drop of 4 m each gives 0.5.
                        float rise = height[k] - level;
                        alpha = rise > 0 ? Mathf.Clamp01(1f - (rise - 0.6f) / 0.8f)
                                         : Mathf.Clamp01(1f - (-rise - 3f) / 2f);
                        // Hit points move along up onto the ground, while missed points keep their
                        // place on the quad with alpha 0.
                        p += up * (height[k] - Vector3.Dot(p, up));   // always on the ground
                    }
                    // Positions are lifted by Lift and then moved by toLocal into the space of the
                    // object that will show the mesh.
                    corners.Add(toLocal.MultiplyPoint3x4(p + up * Lift));
                    uvs.Add(new Vector2((float)i / cells, (float)j / cells));
                    // strength scales the fade, and the result stays within 0 to 1.
                    colours.Add(new Color(1f, 1f, 1f, Mathf.Clamp01(alpha * strength)));
                }

            // two triangles per cell, in both windings
            for (int j = 0; j < cells; j++)
            {
                for (int i = 0; i < cells; i++)
                {
                    // c0 is the cell's lower-left vertex; c0 + 1 is to its right, and c0 + n is
                    // one row up.
                    int c0 = first + j * n + i;
                    triangles.Add(c0); triangles.Add(c0 + n); triangles.Add(c0 + 1);
                    triangles.Add(c0 + 1); triangles.Add(c0 + n); triangles.Add(c0 + n + 1);
                    // The second pair repeats the cell with the opposite winding, so the card
                    // shows from above and below whatever culling the material uses.
                    triangles.Add(c0); triangles.Add(c0 + 1); triangles.Add(c0 + n);
                    triangles.Add(c0 + 1); triangles.Add(c0 + n + 1); triangles.Add(c0 + n);
                }
            }
        }

        public static Mesh Make(string name, List<Vector3> corners, List<Vector2> uvs, List<Color> colours, List<int> triangles)
        {
            Mesh m = new Mesh { name = name };
            if (corners.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;   // more vertices than 16-bit indices can reach
            m.SetVertices(corners);
            m.SetUVs(0, uvs);
            m.SetColors(colours);
            m.SetTriangles(triangles, 0);
            // Bounds are computed from the vertices, so the renderer is culled where the mesh
            // actually lies.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Put a mesh in the scene under a transform, with no shadows and no probes.</summary>
        public static MeshRenderer Show(string name, Transform under, Mesh mesh, Material material)
        {
            // Layer 15 is the same layer Lay's raycasts hit.
            GameObject go = new GameObject(name) { layer = 15 };
            // With local coordinates kept, the new object sits at the parent's origin, so the mesh
            // vertices are read in the parent's local space.
            go.transform.SetParent(under, false);

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return mr;
        }
    }
}
