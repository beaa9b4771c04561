using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace NaturalLight
{
    // The floodlights' fixture, from floodlight.mesh: a stand and a head, with the picture of the
    // paint and its bumps read from the folder into the game's own shaders.  The head's reflector,
    // bulb and glass are kept apart from the paint so that each lamp can have them placed on its own.
    internal static class FloodlightModel
    {
        internal sealed class Piece
        {
            public string Name;
            public Vector3 Position;        // from the mesh file
            public Mesh Body;               // everything drawn with the paint
            public Vector3[] LampPositions; // the lamp's surfaces, only the points they use
            public Vector3[] LampNormals;
            public Vector4[] LampTangents;
            public Vector2[] LampUv;
            public int[][] LampTriangles;   // one list per lamp surface, in the same
            public Material[] LampMaterials; // order
            public readonly List<KeyValuePair<int, float>> Lit = new List<KeyValuePair<int, float>>(); // which lamp surfaces glow when it is lit, and how strongly
            public int Triangles;
        }

        static Piece stand, head;
        static Material paint;
        static string failed;
        // The place of the glass in the head's own space, from the mesh file.
        static Vector3 glass;

        internal static Piece Stand { get { return stand; } }
        internal static Piece Head { get { return head; } }
        internal static Material Paint { get { return paint; } }
        internal static Vector3 Glass { get { return glass; } }

        internal static string Folder
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/NaturalLight/PluginData"); }
        }

        // True when the fixture is in and its meshes, materials and pictures are still alive, which
        // is looked at every time it is asked.  A fixture whose files could not be read once is
        // remembered, and is not read again.
        internal static bool Ready(out string why)
        {
            why = failed;
            if (stand != null && head != null && Alive()) return true;
            head = null;
            stand = null;
            if (failed != null) return false;
            try { Load(); return true; }
            catch (Exception e)
            {
                failed = why = "the floodlights' fixtures could not be read: " + e.Message;
                Keystone.Kit.Log("Natural Light", failed + "\n" + e);
                head = null;
                stand = null;
                return false;
            }
        }

        static bool Alive()
        {
            if (paint == null || paint.mainTexture == null) return false;
            foreach (Piece p in new[] { stand, head })
            {
                if (p.Body == null) return false;
                if (p.LampMaterials != null)
                    foreach (Material m in p.LampMaterials)
                        if (m == null || m.mainTexture == null) return false;
            }
            return true;
        }

        static void Load()
        {
            float begun = Time.realtimeSinceStartup;
            Texture2D art = Picture("floodlight_colour.png", false);
            Texture2D bumps = Picture("floodlight_normal.png", true);
            paint = Make("KSP/Bumped Specular", art, bumps, new Color(0.30f, 0.30f, 0.30f), 0.3f);
            Dictionary<string, Material> group = new Dictionary<string, Material>
            {
                { "paint", paint },
                { "reflector", Lamp(art, art, new Color(0.90f, 0.90f, 0.90f), 0.92f) },
                { "bulb", Lamp(art, Flat(new Color32(0xFF, 0xFF, 0xFF, 0xFF)), new Color(0.90f, 0.90f, 0.90f), 0.95f) },
                { "glass", Clear() }
            };

            byte[] all = File.ReadAllBytes(Path.Combine(Folder, "floodlight.mesh"));
            Dictionary<string, Piece> found = new Dictionary<string, Piece>();
            Dictionary<string, Vector3> place = new Dictionary<string, Vector3>();
            using (BinaryReader r = new BinaryReader(new MemoryStream(all)))
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(8));
                if (id != "NLMESH01")
                    throw new InvalidDataException("floodlight.mesh is not a mesh file of this Natural Light's"
                        + " (remake it with Model/floodlight.py)");
                uint count = r.ReadUInt32();
                for (int n = 0; n < count; n++)
                {
                    Piece piece = new Piece();
                    piece.Name = Text(r);
                    piece.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    r.ReadBytes(16);
                    int points = checked((int)r.ReadUInt32());
                    Vector3[] pos = new Vector3[points], nor = new Vector3[points];
                    Vector4[] tan = new Vector4[points];
                    Vector2[] uv = new Vector2[points];
                    for (int i = 0; i < points; i++)
                    {
                        pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        nor[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        tan[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int groups = checked((int)r.ReadUInt32());
                    if (points == 0 && groups == 0) { place[piece.Name] = piece.Position; continue; }
                    List<int> plain = new List<int>();              // what is drawn with the paint
                    List<int[]> lens = new List<int[]>();           // the lamp's surfaces and their
                    List<Material> lensMat = new List<Material>();  // materials
                    for (int g = 0; g < groups; g++)
                    {
                        string surface = Text(r);
                        int corners = checked((int)r.ReadUInt32());
                        int[] tri = new int[corners];
                        for (int i = 0; i < corners; i++)
                        {
                            tri[i] = checked((int)r.ReadUInt32());
                            if (tri[i] >= points)
                                throw new InvalidDataException("floodlight.mesh: an index past the end in " + piece.Name);
                        }
                        Material m;
                        if (!group.TryGetValue(surface, out m) || m == paint)
                        {
                            // Surfaces of no known kind are drawn with the paint.
                            plain.AddRange(tri);
                            piece.Triangles += corners / 3;
                        }
                        else if (m != null)
                        {
                            // Which of the lamp's surfaces glow when it is lit, and how strongly.
                            if (surface == "reflector") piece.Lit.Add(new KeyValuePair<int, float>(lens.Count, 1f));
                            if (surface == "bulb") piece.Lit.Add(new KeyValuePair<int, float>(lens.Count, 4f));
                            lens.Add(tri);
                            lensMat.Add(m);
                            piece.Triangles += corners / 3;
                        }
                    }

                    // The paint is the piece's own mesh, kept readable.
                    piece.Body = Made("Natural Light floodlight " + piece.Name,
                        pos, nor, tan, uv, new List<int[]> { plain.ToArray() }, true);

                    // The lamp's surfaces keep only the points they use, renumbered, so that
                    // LampAt can place them for each lamp.
                    if (lens.Count > 0)
                    {
                        Dictionary<int, int> keep = new Dictionary<int, int>();
                        List<Vector3> lp = new List<Vector3>(), ln = new List<Vector3>();
                        List<Vector4> lt = new List<Vector4>();
                        List<Vector2> lu = new List<Vector2>();
                        piece.LampTriangles = new int[lens.Count][];
                        for (int s = 0; s < lens.Count; s++)
                        {
                            int[] source = lens[s], kept = new int[source.Length];
                            for (int i = 0; i < source.Length; i++)
                            {
                                int v;
                                if (!keep.TryGetValue(source[i], out v))
                                {
                                    v = lp.Count;
                                    keep[source[i]] = v;
                                    lp.Add(pos[source[i]]); ln.Add(nor[source[i]]);
                                    lt.Add(tan[source[i]]); lu.Add(uv[source[i]]);
                                }
                                kept[i] = v;
                            }
                            piece.LampTriangles[s] = kept;
                        }
                        piece.LampPositions = lp.ToArray(); piece.LampNormals = ln.ToArray();
                        piece.LampTangents = lt.ToArray(); piece.LampUv = lu.ToArray();
                        piece.LampMaterials = lensMat.ToArray();
                    }

                    found[piece.Name] = piece;
                }
            }
            if (!found.TryGetValue("stand", out stand) || !found.TryGetValue("head", out head) || head.LampTriangles == null)
                throw new InvalidDataException("floodlight.mesh has no stand, no head or no lamp in its head");
            if (!place.TryGetValue("glass", out glass))
                throw new InvalidDataException("floodlight.mesh does not say where the glass is");
            Keystone.Kit.Log("Natural Light", "the floodlights' fixture read in "
                + ((Time.realtimeSinceStartup - begun) * 1000f).ToString("F0") + " ms: "
                + (stand.Triangles + head.Triangles).ToString() + " triangles, its picture "
                + art.width + " across" + (group["glass"] == null ? "; no see-through shader for its glass, which is left out" : ""));
        }

        static Mesh Made(string name, Vector3[] pos, Vector3[] nor, Vector4[] tan, Vector2[] uv, List<int[]> subs, bool readable)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            if (pos.Length > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = pos;
            mesh.normals = nor;
            mesh.tangents = tan;
            mesh.uv = uv;
            if (!readable) mesh.uv2 = uv;
            mesh.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s, false);
            mesh.RecalculateBounds();
            mesh.UploadMeshData(!readable);
            mesh.hideFlags = HideFlags.DontSave;
            return mesh;
        }

        // The head's lamp surfaces moved into the given frame.  A mirroring frame has its
        // triangles' winding and its tangents' sign turned round, so that they still face outwards.
        internal static Mesh LampAt(Matrix4x4 frame, string name)
        {
            Piece h = head;
            int points = h.LampPositions.Length;
            Vector3[] pos = new Vector3[points], nor = new Vector3[points];
            Vector4[] tan = new Vector4[points];
            Matrix4x4 backwards = frame.inverse.transpose;
            bool back = frame.determinant < 0;
            for (int i = 0; i < points; i++)
            {
                pos[i] = frame.MultiplyPoint3x4(h.LampPositions[i]);
                nor[i] = backwards.MultiplyVector(h.LampNormals[i]).normalized;
                Vector4 t = h.LampTangents[i];
                Vector3 along = frame.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                tan[i] = new Vector4(along.x, along.y, along.z, back ? -t.w : t.w);
            }
            List<int[]> subs = new List<int[]>(h.LampTriangles.Length);
            foreach (int[] tri in h.LampTriangles)
            {
                if (!back) { subs.Add(tri); continue; }
                int[] flipped = new int[tri.Length];
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    flipped[i] = tri[i]; flipped[i + 1] = tri[i + 2]; flipped[i + 2] = tri[i + 1];
                }
                subs.Add(flipped);
            }
            return Made(name, pos, nor, tan, h.LampUv, subs, false);
        }

        static string Text(BinaryReader r)
        {
            return Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
        }

        // One of the pictures from the folder, with mipmaps, and squeezed.  A normal map is moved
        // into the layout the game's shaders expect, its x in the alpha and its y in the green.
        static Texture2D Picture(string file, bool bumps)
        {
            string path = Path.Combine(Folder, file);
            Texture2D raw = new Texture2D(4, 4, TextureFormat.ARGB32, false, bumps);
            if (!ImageConversion.LoadImage(raw, File.ReadAllBytes(path)))
                throw new InvalidDataException("could not read " + file);
            Color32[] pixels = raw.GetPixels32();
            if (bumps)
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(0xFF, pixels[i].g, 0xFF, pixels[i].r);
            Texture2D held = new Texture2D(raw.width, raw.height, TextureFormat.ARGB32, true, bumps)
            {
                name = "Natural Light " + file,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.DontSave
            };
            UnityEngine.Object.Destroy(raw);
            held.SetPixels32(pixels);
            held.Apply(true, false);
            try { held.Compress(true); } catch (Exception e)
            {
                Keystone.Kit.Log("Natural Light", "could not squeeze " + file + ": " + e.Message);
            }
            held.Apply(false, true);
            return held;
        }

        // A small picture of one colour.
        static Texture2D Flat(Color32 c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.ARGB32, false)
            {
                name = "Natural Light flat",
                hideFlags = HideFlags.DontSave
            };
            Color32[] all = new Color32[16];
            for (int i = 0; i < all.Length; i++) all[i] = c;
            t.SetPixels32(all);
            t.Apply(false, true);
            return t;
        }

        static Material Make(string shader, Texture2D main, Texture2D bumps, Color spec, float shine)
        {
            Shader s = Shader.Find(shader);
            if (s == null) throw new InvalidDataException("the game has no shader " + shader);
            Material m = new Material(s)
            {
                name = "Natural Light floodlight " + shader,
                hideFlags = HideFlags.DontSave
            };
            m.SetTexture("_MainTex", main);
            if (bumps != null) m.SetTexture("_BumpMap", bumps);
            m.SetColor("_Color", Color.white);
            m.SetColor("_SpecColor", spec);
            m.SetFloat("_Shininess", shine);
            Plain(m);
            return m;
        }

        // The reflector's and the bulb's material: the game's emissive shader with its glow
        // picture set and its glow colour black, so that it stays dark until it is lit.
        static Material Lamp(Texture2D main, Texture2D glow, Color spec, float shine)
        {
            Shader s = Shader.Find("KSP/Emissive/Specular");
            if (s == null) throw new InvalidDataException("the game has no shader KSP/Emissive/Specular");
            Material m = new Material(s)
            {
                name = "Natural Light floodlight lamp",
                hideFlags = HideFlags.DontSave
            };
            m.SetTexture("_MainTex", main);
            m.SetTexture("_Emissive", glow);
            m.SetColor("_EmissiveColor", Color.black);
            m.SetColor("_Color", Color.white);
            m.SetColor("_SpecColor", spec);
            m.SetFloat("_Shininess", shine);
            Plain(m);
            return m;
        }

        // The glass: the game's see-through shader, else an older or Unity's own one, with a pale
        // mostly clear colour.  Without any of them there is no glass.
        static Material Clear()
        {
            Shader s = Shader.Find("KSP/Alpha/Translucent Specular")
                ?? Shader.Find("KSP/Alpha/Translucent")
                ?? Shader.Find("Legacy Shaders/Transparent/Specular");
            if (s == null) return null;
            Material m = new Material(s)
            {
                name = "Natural Light floodlight glass",
                hideFlags = HideFlags.DontSave
            };
            m.SetTexture("_MainTex", Flat(new Color32(0x96, 0xA0, 0xA8, 0x28)));
            m.SetColor("_Color", Color.white);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.9f, 0.9f, 0.9f));
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.97f);
            Plain(m);
            return m;
        }

        // Full opacity, and the game's rim and heat glow turned off.
        static void Plain(Material m)
        {
            if (m.HasProperty("_Opacity")) m.SetFloat("_Opacity", 1f);
            if (m.HasProperty("_RimFalloff")) m.SetFloat("_RimFalloff", 2f);
            if (m.HasProperty("_RimColor")) m.SetColor("_RimColor", Color.black);
            if (m.HasProperty("_TemperatureColor")) m.SetColor("_TemperatureColor", Color.clear);
            if (m.HasProperty("_BurnColor")) m.SetColor("_BurnColor", Color.white);
        }
    }
}
