using System;
using System.Collections.Generic;
using UnityEngine;
using Keystone;

namespace NaturalLight
{
    // Finds where a material's emissive texture is bright across a mesh, and
    // gathers those places into spots.
    //
    // Each corner of a triangle carries a texture coordinate; a point inside
    // the triangle gets the barycentric mix of its corners' coordinates. The
    // texture is sampled with wrapping, as the GPU would.
    static class GlowMap
    {
        sealed class Picture
        {
            public int W, H;
            // Brightest channel of each pixel.
            public byte[] Bright;
            // Summed-area table of the pixels at least Least bright, so any
            // rectangle of the texture is counted in a few additions.
            public int[] Count;
        }

        static readonly Dictionary<int, Picture> pictures = new Dictionary<int, Picture>();

        // Brightness a pixel needs to count as glowing.
        const byte Least = 110;

        // Textures need not be readable, so the texture is blitted into a
        // temporary render texture and its pixels read back from that.
        static Color32[] Read(Texture t, out int w, out int h)
        {
            w = Mathf.Clamp(t.width, 1, 2048);
            h = Mathf.Clamp(t.height, 1, 2048);
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture was = RenderTexture.active;
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            tex.Apply(false);
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] c = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);
            return c;
        }

        // Reading a texture back is slow and many materials share one, so the
        // result is kept per texture.
        static Picture Of(Texture t)
        {
            if (t == null) return null;
            int id = t.GetInstanceID();
            Picture p;
            if (pictures.TryGetValue(id, out p)) return p;
            try
            {
                int w, h;
                Color32[] px = Read(t, out w, out h);
                p = new Picture { W = w, H = h, Bright = new byte[w * h], Count = new int[(w + 1) * (h + 1)] };
                for (int i = 0; i < w * h; i++)
                    p.Bright[i] = System.Math.Max(px[i].r, System.Math.Max(px[i].g, px[i].b));
                for (int y = 0; y < h; y++)
                {
                    int row = 0;
                    for (int x = 0; x < w; x++)
                    {
                        if (p.Bright[x + y * w] >= Least) row++;
                        p.Count[(x + 1) + (y + 1) * (w + 1)] = p.Count[x + 1 + y * (w + 1)] + row;
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is remembered so the texture is not tried again.
                Kit.Log("Natural Light", "could not read where " + t.name + " glows: " + e.Message);
                p = null;
            }
            pictures[id] = p;
            return p;
        }

        static int Rect(Picture p, int x0, int y0, int x1, int y1)
        {
            int W = p.W + 1;
            return p.Count[x1 + y1 * W] - p.Count[x0 + y1 * W]
                 - p.Count[x1 + y0 * W] + p.Count[x0 + y0 * W];
        }

        // How many bright pixels lie in a rectangle of the texture, wrapping at
        // its edges.
        static int Bright(Picture p, int x0, int y0, int x1, int y1)
        {
            // A rectangle as wide or tall as the whole texture counts as bright.
            if (x1 - x0 >= p.W || y1 - y0 >= p.H) return 1;
            int ax = ((x0 % p.W) + p.W) % p.W, ay = ((y0 % p.H) + p.H) % p.H;
            int bx = ax + (x1 - x0), by = ay + (y1 - y0);
            int n = 0;
            int xa = System.Math.Min(bx, p.W), ya = System.Math.Min(by, p.H);
            n += Rect(p, ax, ay, xa, ya);
            if (bx > p.W) n += Rect(p, 0, ay, bx - p.W, ya);
            if (by > p.H) n += Rect(p, ax, 0, xa, by - p.H);
            if (bx > p.W && by > p.H) n += Rect(p, 0, 0, bx - p.W, by - p.H);
            return n;
        }

        public static bool Glows(Material m)
        {
            return m != null
                && m.HasProperty("_Emissive")
                && m.HasProperty("_EmissiveColor")
                && m.GetTexture("_Emissive") != null;
        }

        // Name of the emissive texture, or empty if the material does not glow.
        public static string MaskName(Material m)
        {
            return Glows(m) ? m.GetTexture("_Emissive").name : "";
        }

        public struct Bit
        {
            public Vector3 At;
            public Vector3 Facing; // away from the surface it lies on
            public float Area;     // square metres
        }

        // Adds a bit for each triangle of the submesh that covers bright
        // pixels of its emissive texture: placed at the mean of the bright
        // sample points, facing along the triangle's normal, with the
        // triangle's area scaled by the share of samples that were bright.
        // Each triangle is sampled on a grid of about `looks` points in
        // texture space.
        public static bool Find(Renderer r, int sub, int looks, List<Bit> into)
        {
            Material[] mats = r.sharedMaterials;
            if (sub >= mats.Length || !Glows(mats[sub])) return false;
            Material mat = mats[sub];

            // Only meshes with a readable MeshFilter mesh are handled.
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) return false;
            Picture pic = Of(mat.GetTexture("_Emissive"));
            if (pic == null) return false;

            Vector3[] ver = mesh.vertices;
            Vector2[] coord = mesh.uv;
            if (coord == null || coord.Length != ver.Length) return false;
            int[] tri = sub < mesh.subMeshCount ? mesh.GetTriangles(sub) : mesh.triangles;

            // Texture coordinates take the material's tiling and offset.
            Vector2 scale = mat.GetTextureScale("_Emissive"), off = mat.GetTextureOffset("_Emissive");
            Matrix4x4 toWorld = r.transform.localToWorldMatrix;
            int W = pic.W, H = pic.H;

            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                int A = tri[i], B = tri[i + 1], C = tri[i + 2];
                // Corners in texture pixels, unwrapped, so past the texture's
                // edge wherever the mesh tiles it.
                float ax = (coord[A].x * scale.x + off.x) * W, ay = (coord[A].y * scale.y + off.y) * H;
                float bx = (coord[B].x * scale.x + off.x) * W, by = (coord[B].y * scale.y + off.y) * H;
                float cx = (coord[C].x * scale.x + off.x) * W, cy = (coord[C].y * scale.y + off.y) * H;
                float x0 = Math.Min(ax, Math.Min(bx, cx)), x1 = Math.Max(ax, Math.Max(bx, cx));
                float y0 = Math.Min(ay, Math.Min(by, cy)), y1 = Math.Max(ay, Math.Max(by, cy));
                int X0 = (int)Math.Floor(x0), Y0 = (int)Math.Floor(y0);
                int X1 = (int)Math.Ceiling(x1), Y1 = (int)Math.Ceiling(y1);
                if (X1 <= X0) X1 = X0 + 1;
                if (Y1 <= Y0) Y1 = Y0 + 1;

                // Nothing bright in the bounding box: skip the triangle.
                if (Bright(pic, X0, Y0, X1, Y1) == 0) continue;

                // Gram matrix of the triangle's edges in texture space, for
                // turning a texture point into barycentric weights.
                float p1 = bx - ax, q1 = by - ay;
                float p2 = cx - ax, q2 = cy - ay;
                float g00 = p1 * p1 + q1 * q1, g01 = p1 * p2 + q1 * q2, g11 = p2 * p2 + q2 * q2;
                float gd = g00 * g11 - g01 * g01;
                if (Math.Abs(gd) < 1e-9f) continue;

                Vector3 wa = toWorld.MultiplyPoint3x4(ver[A]);
                Vector3 wb = toWorld.MultiplyPoint3x4(ver[B]);
                Vector3 wc = toWorld.MultiplyPoint3x4(ver[C]);
                // World-space normal, whose length is twice the area.
                Vector3 nrm = Vector3.Cross(wb - wa, wc - wa);
                float area = nrm.magnitude * 0.5f;
                if (area < 1e-6f) continue;

                // Grid spacing giving about `looks` samples over the bounding
                // box, no finer than 0.6 pixel.
                float box = Math.Max(0.6f, (float)Math.Sqrt((x1 - x0) * (y1 - y0) / Math.Max(1, looks)));

                int total = 0, bright = 0;
                Vector3 sum = Vector3.zero;
                for (float py = y0 + box * 0.5f; py < y1; py += box)
                    for (float px = x0 + box * 0.5f; px < x1; px += box)
                {
                    float e1 = px - ax, e2 = py - ay;
                    float d1 = e1 * p1 + e2 * q1, d2 = e1 * p2 + e2 * q2;
                    float v = (g11 * d1 - g01 * d2) / gd;
                    float w = (g00 * d2 - g01 * d1) / gd;
                    float u = 1f - v - w;
                    // Samples outside the triangle are not counted.
                    if (u < -1e-4f || v < -1e-4f || w < -1e-4f) continue;
                    total++;

                    // The texel under the sample, wrapping.
                    int ix = ((int)Math.Floor(px) % W + W) % W;
                    int iy = ((int)Math.Floor(py) % H + H) % H;
                    if (pic.Bright[ix + iy * W] < Least) continue;
                    bright++;
                    // The same barycentric weights give the world position.
                    sum += wa * u + wb * v + wc * w;
                }

                if (bright == 0) continue;

                into.Add(new Bit
                {
                    At = sum / bright,
                    Facing = nrm / (2f * area),
                    Area = area * bright / Math.Max(1, total)
                });
            }
            return true;
        }

        // Merges bits lying closer than `apart` into spots, using a spatial
        // hash grid: each spot's place and facing are the area-weighted means
        // of its bits, and its area their sum.
        public static List<Bit> Spots(List<Bit> bits, float apart)
        {
            List<Bit> spot = new List<Bit>();
            List<Vector3> sum = new List<Vector3>();
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
            float cell = apart;

            foreach (Bit bit in bits)
            {
                int gx = Mathf.FloorToInt(bit.At.x / cell);
                int gy = Mathf.FloorToInt(bit.At.y / cell);
                int gz = Mathf.FloorToInt(bit.At.z / cell);
                int near = -1;
                for (int dx = -1; dx <= 1 && near < 0; dx++)
                    for (int dy = -1; dy <= 1 && near < 0; dy++)
                        for (int dz = -1; dz <= 1 && near < 0; dz++)
                        {
                            List<int> bucket;
                            if (!grid.TryGetValue(Key(gx + dx, gy + dy, gz + dz), out bucket)) continue;
                            foreach (int i in bucket)
                                if ((spot[i].At - bit.At).sqrMagnitude < apart * apart) { near = i; break; }
                        }

                float s = Math.Max(bit.Area, 1e-4f);
                if (near < 0)
                {
                    near = spot.Count;
                    spot.Add(new Bit { At = bit.At, Facing = Vector3.zero, Area = 0f });
                    sum.Add(Vector3.zero);
                    long k = Key(gx, gy, gz);
                    List<int> bucket;
                    if (!grid.TryGetValue(k, out bucket)) grid[k] = bucket = new List<int>();
                    bucket.Add(near);
                }
                Bit b = spot[near];
                sum[near] += bit.At * s;
                b.Area += s;
                b.Facing += bit.Facing * s;
                b.At = sum[near] / b.Area;
                spot[near] = b;
            }
            for (int i = 0; i < spot.Count; i++)
            {
                Bit b = spot[i];
                b.Facing = b.Facing.sqrMagnitude > 1e-12f ? b.Facing.normalized : Vector3.up;
                spot[i] = b;
            }
            return spot;
        }

        static long Key(int x, int y, int z) { return x * 73856093L ^ y * 19349663L ^ z * 83492791L; }

        // The main direction along which the places are spread, within the
        // plane across `up`: the principal axis of their spread there.
        // Fewer than two places give `otherwise`.
        public static Vector3 Lengthwise(List<Vector3> places, Vector3 up, Vector3 otherwise)
        {
            if (places.Count < 2) return otherwise;
            Vector3 a = Vector3.ProjectOnPlane(otherwise, up).normalized;
            Vector3 c = Vector3.Cross(up, a);
            Vector3 mean = Vector3.zero;
            foreach (Vector3 p in places) mean += p;
            mean /= places.Count;
            // x along a, y along c.
            float xx = 0f, xy = 0f, yy = 0f;
            foreach (Vector3 p in places)
            {
                float x = Vector3.Dot(p - mean, a), y = Vector3.Dot(p - mean, c);
                xx += x * x; xy += x * y; yy += y * y;
            }
            float turned = 0.5f * Mathf.Atan2(2f * xy, xx - yy);
            Vector3 dir = a * Mathf.Cos(turned) + c * Mathf.Sin(turned);
            return dir.normalized;
        }
    }
}
