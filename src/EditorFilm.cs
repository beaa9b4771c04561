/*
 * In the vehicle editors, a per-frame component asks for the colour grade whenever the mod and its
 * film setting are on, and writes a status line that the monitor's page draws through Readout.
 * Separately, FloodlightModel builds the floodlight fixture on demand: Ready calls Load, which
 * reads two PNG pictures through a disk cache of compressed copies, makes the paint, lamp and
 * glass materials, and parses floodlight.mesh into a stand piece, a head piece and a glass mark.
 * These sit in static fields shared by every caller, and Ready must return true before Stand,
 * Head, Paint, Glass or LampAt are used, because LampAt reads the head's lamp arrays directly. A
 * failed read is remembered and never tried again, while a fixture whose Unity objects were
 * destroyed is read afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace NaturalLight
{
    // In the editors the mod is the film look alone: where the game is using
    // its film look, it is asked for here, and the monitor's page says so.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class EditorFilm : MonoBehaviour
    {
        /// <summary>
        /// The status text that Readout draws; LateUpdate rewrites it every frame, so it always
        /// tells the current state.
        /// </summary>
        private string said = "";
        private void Awake() { Daylight.Setup(); }

        // Bows out of the monitor's page once it is no longer where this is:
        // the page would go right on calling what this says, forever after.
        private void OnDestroy()
        {
            // Delegates compare equal when they share target and method, so this clears the panel
            // only while it is still this instance's Readout and leaves any other owner's panel
            // alone.
            if (Daylight.Page != null && Daylight.Page.Panel == new Action(Readout)) Daylight.Page.Panel = null;
        }

        /// <summary>
        /// Drawn by the monitor's page whenever it holds this as its panel; it only shows the text
        /// LateUpdate last set.
        /// </summary>
        private void Readout()
        {
            GUILayout.Label(said, Keystone.Host.Small);
        }

        private void LateUpdate()
        {
            // Filmed is read as a nullable flag: unset counts as off, so the look is asked for
            // only when the mod is on and the setting is explicitly true.
            bool filming = Daylight.On && Daylight.Filmed != null && (bool)Daylight.Filmed;
            // No film is sought when filming is off; the two early returns below tell the two
            // cases apart.
            Keystone.IFilm film = filming ? Keystone.Film.Best : null;
            // The panel is claimed from Daylight too, which has nothing to say in the editors.
            if (Daylight.Page != null && Daylight.Page.Panel != new Action(Readout)) Daylight.Page.Panel = Readout;
            if (!filming) { said = "In the editors the mod is the film look alone, and that is switched off."; return; }
            if (film == null) { said = "In the editors the mod is the film look alone. " + Keystone.Film.WhyNot; return; }
            // The look is asked for anew on every frame, with both extra arguments held at zero
            // here in the editors.
            Keystone.Film.Ask("Natural Light", FilmLook.Look(film, 0, 0));
            // When the film reports it is not Wide, the status adds a hint about the editor's TUFX
            // profile.
            said = "In the editors the mod is the film look alone (by " + film.Name + "): the lights and the eye are for flight and the space centre." + (film.Wide ? "" : " The game is not keeping more than white in its picture here: switch \"hdr\" on in the TUFX profile for the editor.");
        }
    }

    /// <summary>
    /// Holds the one shared floodlight fixture. Every field is static and set by Load, and Ready
    /// guards every use of it.
    /// </summary>
    static class FloodlightModel
    {
        // The fixture as read out of floodlight.mesh: the stand and the head.
        static Piece stand, head;
        /// <summary>
        /// The body material of both pieces; it is also the "paint" entry in Load's table, which is
        /// how body faces are recognised.
        /// </summary>
        static Material paint;
        // where the glass is, as marked in floodlight.mesh
        static Vector3 glass;
        // failure is told of once
        static string failed;

        // the mark at the start of a kept picture's file
        const string KeptMark = "NLTEX001";

        // A piece, as read and as built: the stand or the head.
        internal sealed class Piece
        {
            public string Name;
            public Vector3 Position;
            public Mesh Body;
            /// <summary>
            /// Each pair holds an index into LampTriangles and LampMaterials together with a
            /// strength: reflector faces get 1 and bulb faces 4.
            /// </summary>
            public readonly List<KeyValuePair<int, float>> Lit = new List<KeyValuePair<int, float>>();  //the submeshes that shine, and how brightly each
            // the lamp's own grid: its vertices, which of the triangles is of it,
            // and what each of those shows
            public Vector3[] LampPositions, LampNormals;
            /// <summary>
            /// Parallel to LampPositions: the entry at index i belongs to the lamp vertex at index
            /// i.
            /// </summary>
            public Vector4[] LampTangents;
            public Vector2[] LampUv;
            /// <summary>
            /// One array per lamp submesh. Its indices point into the compacted Lamp arrays, not
            /// into the piece's full vertex list.
            /// </summary>
            public int[][] LampTriangles;
            public Material[] LampMaterials;
            /// <summary>
            /// Counts triangles in both the body and the lamp submeshes, as indices divided by
            /// three.
            /// </summary>
            public int Triangles;
        }

        internal static Piece Stand { get { return stand; } }
        internal static Piece Head { get { return head; } }
        // the paint of the body of both pieces
        internal static Material Paint { get { return paint; } }
        // where the glass is
        internal static Vector3 Glass { get { return glass; } }

        /// <summary>
        /// Every file the fixture reads or caches lives under this folder in the game's data.
        /// </summary>
        internal static string Folder
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/NaturalLight/PluginData"); }
        }

        // whether there is a fixture to be put a light on with (else it is
        // told why not), reading it first where it is not held or was thrown
        // away; one that failed to be read is not asked again.
        internal static bool Ready(out string why)
        {
            // why starts as any earlier failure, so a successful path hands back null and a sticky
            // failure hands back its old reason.
            why = failed;
            // Both pieces held and every Unity object still alive means nothing needs reading.
            if (stand != null && head != null && Alive()) return true;
            if (stand != null || head != null)
                Keystone.Kit.Log("Natural Light", "the floodlights' fixture was thrown away (" + Gone() + "): read again");
            // Both are cleared before the next read, so a half-destroyed fixture is never handed
            // out.
            head = null; stand = null;
            // A failure is permanent for the session: the reason is returned and Load is not run
            // again.
            if (failed != null) return false;
            // Load throws on any bad file, missing shader or overflowing count, and all of these
            // land here. The pieces are reset because Load may already have assigned stand or head
            // through its out arguments.
            try { Load(); return true; }
            catch (Exception e) { failed = why = "the floodlights' fixtures could not be read: " + e.Message; Keystone.Kit.Log("Natural Light", failed + "\n" + e); head = null; stand = null; return false; }
        }

        // what it was holding that is gone (for the log)
        static string Gone()
        {
            // The checks run in the same order as in Alive, and the first missing object found is
            // the one named in the log.
            if (paint == null) return "its paint";
            if (paint.mainTexture == null) return "its paint's picture";
            foreach (Piece p in new[] { stand, head })
            {
                if (p == null) return "a piece";
                if (p.Body == null) return "the mesh of its " + p.Name;
                if (p.LampMaterials != null) foreach (Material m in p.LampMaterials)
                {
                    if (m == null) return "a lamp's material in its " + p.Name;
                    if (m.mainTexture == null) return "the picture of " + m.name;
                }
            }
            return "nothing found gone";
        }

        // whether all of it is still there: meshes, materials and their pictures
        static bool Alive()
        {
            // A destroyed Unity object compares equal to null, so these checks also catch objects
            // the engine has unloaded.
            if (paint == null || paint.mainTexture == null) return false;
            foreach (Piece p in new[] { stand, head })
            {
                // Called only once both pieces are known to be non-null, so p itself is not
                // checked here.
                if (p.Body == null) return false;
                if (p.LampMaterials != null) foreach (Material m in p.LampMaterials)
                {
                    if (m == null || m.mainTexture == null) return false;
                }
            }
            return true;
        }

        // The pictures and floodlight.mesh read into the pieces and their materials.
        static void Load()
        {
            float t0 = Time.realtimeSinceStartup;
            // Reset so the log line counts only the pictures reused during this read.
            keptPictures = 0;
            // The colour picture is read as an ordinary picture and the normal picture as a normal
            // map; either one may come from the disk cache.
            Texture2D colour = Picture("floodlight_colour.png", false), normal = Picture("floodlight_normal.png", true);
            float tPics = Time.realtimeSinceStartup - t0;
            // The body paint uses a dull grey specular colour with a low shininess of 0.3.
            paint = Make("KSP/Bumped Specular", colour, normal, new Color(0.3f, 0.3f, 0.3f), 0.3f);
            // Maps material names in the mesh file to materials. Glass may map to null when no
            // see-through shader exists, and such faces are dropped below.
            Dictionary<string, Material> look = new Dictionary<string, Material>
            {
                { "paint", paint },
                { "reflector", Lamp(colour, colour, new Color(0.9f, 0.9f, 0.9f), 0.92f) },
                { "bulb", Lamp(colour, Flat(new Color32(255, 255, 255, 255)), new Color(0.9f, 0.9f, 0.9f), 0.95f) },
                { "glass", Clear() }
            };
            // floodlight.mesh:
            //     magic            "NLMESH01"
            //     piece count      uint32
            // and each piece: its name (uint16 count, then that many bytes of
            // UTF-8), its position (three floats), sixteen bytes skipped, the
            // vertex count (uint32), then per vertex the position and the
            // normal (three floats each), the tangent (four floats) and the
            // uv (two floats), the submeshes' count (uint32), and each
            // submesh: its material's name (the same way), the indices'
            // count (uint32), then each index as uint32.  A piece of no
            // vertices and no submeshes is a mark: only its position counts.

            byte[] blob = File.ReadAllBytes(Path.Combine(Folder, "floodlight.mesh"));
            // Drawn pieces by name, with a later piece of the same name replacing an earlier one;
            // marks are collected separately.
            Dictionary<string, Piece> made = new Dictionary<string, Piece>();
            Dictionary<string, Vector3> marks = new Dictionary<string, Vector3>();
            using (BinaryReader r = new BinaryReader(new MemoryStream(blob)))
            {
                // The eight-byte magic must match exactly, otherwise the whole read fails with
                // this message.
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "NLMESH01") throw new InvalidDataException("floodlight.mesh is not a mesh file of this Natural Light's (remake it with Model/floodlight.py)");
                uint count = r.ReadUInt32();
                for (int n = 0; n < count; n++)
                {
                    Piece piece = new Piece { Name = Text(r) };
                    piece.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // These sixteen bytes are read and discarded unused.
                    r.ReadBytes(16); // skipped
                    // checked turns a count above int.MaxValue into an OverflowException, which
                    // Ready reports as a failure.
                    int verts = checked((int)r.ReadUInt32());
                    Vector3[] pos = new Vector3[verts], nor = new Vector3[verts];
                    Vector4[] tan = new Vector4[verts];
                    Vector2[] uv = new Vector2[verts];
                    for (int v = 0; v < verts; v++)
                    {
                        pos[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        nor[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        tan[v] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int parts = checked((int)r.ReadUInt32());
                    // Its vertex and submesh data were both empty, so reading stops at the count
                    // and the next piece begins right after it.
                    if (verts == 0 && parts == 0) { marks[piece.Name] = piece.Position; continue; }
                    List<int> body = new List<int>();
                    List<int[]> lamp = new List<int[]>();
                    List<Material> cast = new List<Material>();
                    for (int o = 0; o < parts; o++)
                    {
                        string material = Text(r);
                        int tris = checked((int)r.ReadUInt32());
                        int[] idx = new int[tris];
                        for (int t = 0; t < tris; t++)
                        {
                            idx[t] = checked((int)r.ReadUInt32());
                            // The index was read as unsigned, so only the upper bound can be
                            // broken.
                            if (idx[t] >= verts) throw new InvalidDataException("floodlight.mesh: an index past the end in " + piece.Name);
                        }
                        Material m;
                        // Faces whose material name is not in the table count as paint and go into
                        // the single body submesh.
                        if (!look.TryGetValue(material, out m) || m == paint) { body.AddRange(idx); piece.Triangles += tris / 3; continue; }   //unknown materials and the paint go into the body
                        // Reached only for glass when Clear found no shader: those faces are
                        // neither drawn nor counted.
                        if (m == null) continue;   //no material to draw it with
                        // lamp.Count before the Add below is the index this submesh will have in
                        // LampTriangles.
                        if (material == "reflector") piece.Lit.Add(new KeyValuePair<int, float>(lamp.Count, 1));
                        if (material == "bulb") piece.Lit.Add(new KeyValuePair<int, float>(lamp.Count, 4));
                        lamp.Add(idx);
                        cast.Add(m);
                        piece.Triangles += tris / 3;
                    }
                    // The body is always built, even with no body faces, and it stays readable on
                    // the CPU.
                    piece.Body = Made("Natural Light floodlight " + piece.Name, pos, nor, tan, uv, new List<int[]> { body.ToArray() }, true);
                    if (lamp.Count > 0)
                    {
                        // Maps an original vertex index to its place in the compacted lamp arrays
                        // and is shared by all lamp submeshes. For example, a first submesh [7, 9,
                        // 7] gives new vertices 0 and 1 and triangles [0, 1, 0], and a later 9
                        // reuses 1.
                        Dictionary<int, int> taken = new Dictionary<int, int>();
                        List<Vector3> epos = new List<Vector3>(), enor = new List<Vector3>();
                        List<Vector4> etan = new List<Vector4>();
                        List<Vector2> euv = new List<Vector2>();
                        piece.LampTriangles = new int[lamp.Count][];
                        for (int s = 0; s < lamp.Count; s++)
                        {
                            int[] from = lamp[s];
                            int[] to = new int[from.Length];
                            for (int x = 0; x < from.Length; x++)
                            {
                                int at;
                                // Only vertices that some lamp face uses are copied, so the
                                // per-instance meshes LampAt builds carry nothing of the body.
                                if (!taken.TryGetValue(from[x], out at)) { at = epos.Count; taken[from[x]] = at; epos.Add(pos[from[x]]); enor.Add(nor[from[x]]); etan.Add(tan[from[x]]); euv.Add(uv[from[x]]); }
                                to[x] = at;
                            }
                            piece.LampTriangles[s] = to;
                        }
                        piece.LampPositions = epos.ToArray(); piece.LampNormals = enor.ToArray(); piece.LampTangents = etan.ToArray(); piece.LampUv = euv.ToArray();
                        piece.LampMaterials = cast.ToArray();
                    }
                    made[piece.Name] = piece;
                }
            }
            // The out arguments write the static fields directly, which is why Ready clears them
            // again after a failure.
            if (!made.TryGetValue("stand", out stand) || !made.TryGetValue("head", out head) || head.LampTriangles == null) throw new InvalidDataException("floodlight.mesh has no stand, no head or no lamp in its head");
            // The glass position comes only from a mark piece, one with no vertices and no
            // submeshes.
            if (!marks.TryGetValue("glass", out glass)) throw new InvalidDataException("floodlight.mesh does not say where the glass is");
            // Logs the total time and the picture time in milliseconds, how many pictures came
            // from the cache, the triangle total, and whether the glass was left out.
            Keystone.Kit.Log("Natural Light", "the floodlights' fixture read in " + ((Time.realtimeSinceStartup - t0) * 1000).ToString("F0") + " ms (its pictures " + (tPics * 1000).ToString("F0") + " ms, " + (keptPictures == 2 ? "both as kept" : keptPictures == 1 ? "one as kept" : "made from their files") + "): " + (stand.Triangles + head.Triangles) + " triangles, its picture " + colour.width + " across" + (look["glass"] == null ? "; no see-through shader for its glass, which is left out" : ""));
        }

        // How many of its two pictures were read of the pictures kept to disk.
        static int keptPictures;

        // A mesh made of the arrays, the submeshes' triangles holding indices
        // into them; large meshes get thirty-two bit indices.
        static Mesh Made(string name, Vector3[] pos, Vector3[] nor, Vector4[] tan, Vector2[] uv, List<int[]> subs, bool readable)
        {
            // Shared by both the body meshes and the per-instance lamp meshes.
            Mesh m = new Mesh { name = name };
            // Sixteen-bit indices reach only 65535, so a mesh above 65000 vertices switches to
            // thirty-two bit indices.
            if (pos.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = pos; m.normals = nor; m.tangents = tan; m.uv = uv;
            // Only the non-readable lamp meshes get a second uv set, a copy of the first.
            if (!readable) m.uv2 = uv;
            m.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++) m.SetTriangles(subs[s], s, false);
            m.RecalculateBounds();
            // Lamp meshes drop their CPU copy after upload; the body meshes keep theirs.
            m.UploadMeshData(!readable);
            // This flag stops Unity's sweep of unused assets from unloading the mesh; the same
            // flag is set on every material and picture here.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        // The head's lamp grid put into a frame: every point by it, its
        // normal and its tangent turned with it, and the faces turned over
        // when the frame mirrors.
        internal static Mesh LampAt(Matrix4x4 frame, string name)
        {
            // Reads the head's lamp arrays without a null check, so Ready must have succeeded
            // first.
            Piece p = head;
            int n = p.LampPositions.Length;
            Vector3[] pos = new Vector3[n], nor = new Vector3[n];
            Vector4[] tan = new Vector4[n];
            // Normals go through the inverse transpose so they stay perpendicular under uneven
            // scale. For example, scaling x by 2 makes the turn scale a normal's x by 0.5 before
            // normalising.
            Matrix4x4 turn = frame.inverse.transpose;
            // A negative determinant means the frame mirrors, for example a scale of (-1, 1, 1),
            // whose determinant is -1.
            bool mirrors = frame.determinant < 0;
            for (int i = 0; i < n; i++)
            {
                pos[i] = frame.MultiplyPoint3x4(p.LampPositions[i]);
                nor[i] = turn.MultiplyVector(p.LampNormals[i]).normalized;
                Vector4 t = p.LampTangents[i];
                Vector3 u = frame.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                // Under a mirror the tangent's w sign flips, so the bitangent that shaders derive
                // from it keeps its handedness.
                tan[i] = new Vector4(u.x, u.y, u.z, mirrors ? -t.w : t.w);
            }
            List<int[]> subs = new List<int[]>(p.LampTriangles.Length);
            foreach (int[] tris in p.LampTriangles)
            {
                if (!mirrors) subs.Add(tris);
                else
                {
                    int[] back = new int[tris.Length];
                    // Swapping the second and third corner of each whole triangle reverses its
                    // winding, so mirrored faces still face outward.
                    for (int i = 0; i + 2 < tris.Length; i += 3) { back[i] = tris[i]; back[i + 1] = tris[i + 2]; back[i + 2] = tris[i + 1]; }
                    subs.Add(back);
                }
            }
            // The uv array is reused as it stands, since the frame does not change texture
            // coordinates.
            return Made(name, pos, nor, tan, p.LampUv, subs, false);
        }

        /// <summary>
        /// A uint16 byte count followed by that many bytes of UTF-8, which caps a name at 65535
        /// bytes.
        /// </summary>
        static string Text(BinaryReader r) { return Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16())); }

        // A picture kept to disk already squeezed, so the next boots need not
        // squeeze it again; it is taken only while the length and the time of
        // the last write of the picture it was squeezed from, and whether it
        // is a normal map, are as kept.
        static string KeptPath(string file)
        {
            // For example, floodlight_colour.png is cached as kept/floodlight_colour.png.tex under
            // Folder.
            return Path.Combine(Path.Combine(Folder, "kept"), file + ".tex");
        }

        /// <summary>
        /// Returns null on any cache miss or mismatch, so Picture falls back to decoding the PNG.
        /// </summary>
        static Texture2D FromKept(string file, FileInfo source, bool bumps)
        {
            Texture2D picture = null;
            try
            {
                string path = KeptPath(file);
                if (!File.Exists(path)) return null;
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(8)) != KeptMark) return null;
                    // If the source's length, last-write time or normal-map flag has changed since
                    // caching, the cached copy is stale and is ignored.
                    if (r.ReadInt64() != source.Length || r.ReadInt64() != source.LastWriteTimeUtc.Ticks || r.ReadBoolean() != bumps) return null;   //out of the picture it was squeezed from
                    TextureFormat format = (TextureFormat)r.ReadInt32();
                    int width = r.ReadInt32(), height = r.ReadInt32(), mips = r.ReadInt32(), have = r.ReadInt32();
                    byte[] data = r.ReadBytes(have);
                    // A short read means the file was truncated.
                    if (data.Length != have) return null;
                    // The last argument makes a normal map linear, matching how Picture builds it
                    // fresh.
                    picture = new Texture2D(width, height, format, mips > 1, bumps);
                    picture.name = "Natural Light " + file;
                    picture.wrapMode = TextureWrapMode.Clamp; picture.filterMode = FilterMode.Trilinear; picture.anisoLevel = 4;
                    picture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // With a mip chain asked for, Unity sizes it from the width and height; a
                    // count that differs from the cached one would not fit the raw data.
                    if (picture.mipmapCount != mips) { UnityEngine.Object.Destroy(picture); return null; }
                    picture.LoadRawTextureData(data);
                    // The second argument marks the picture non-readable, releasing its CPU copy
                    // once it is uploaded.
                    picture.Apply(false, true);
                    keptPictures++;
                    return picture;
                }
            }
            catch (Exception) { if (picture != null) UnityEngine.Object.Destroy(picture); return null; }   //of any reason, is made afresh
        }

        static void Keep(string file, FileInfo source, bool bumps, Texture2D tex)
        {
            // If compression failed the picture is still RGBA32 and nothing is cached, so the next
            // boot tries again.
            if (tex.format != TextureFormat.DXT1 && tex.format != TextureFormat.DXT5) return;   //only squeezed pictures are kept
            byte[] data = tex.GetRawTextureData();   //before the thread, which must not take to the game's calls over a texture
            TextureFormat format = tex.format; int w = tex.width, h = tex.height, mips = tex.mipmapCount;
            long size = source.Length, stamp = source.LastWriteTimeUtc.Ticks;
            string kept = KeptPath(file);
            // The file is written off the main thread from copies taken above, so loading does not
            // wait on the disk.
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(kept));
                    // Writing to a temporary name and then moving it means a half-written cache
                    // file is never found under the real name.
                    string tmp = kept + ".making";
                    using (BinaryWriter writer = new BinaryWriter(File.Create(tmp)))
                    {
                        writer.Write(Encoding.ASCII.GetBytes(KeptMark));
                        writer.Write(size); writer.Write(stamp); writer.Write(bumps);
                        writer.Write((int)format); writer.Write(w); writer.Write(h); writer.Write(mips);
                        writer.Write(data.Length); writer.Write(data);
                    }
                    if (File.Exists(kept)) File.Delete(kept);
                    File.Move(tmp, kept);
                }
                catch (Exception) { }   //the next boot makes it afresh, then
            });
        }

        static Texture2D Picture(string file, bool bumps)
        {
            string path = Path.Combine(Folder, file);
            FileInfo source = new FileInfo(path);
            // The cache is tried first, and only a miss decodes the PNG.
            Texture2D kept = FromKept(file, source, bumps);
            if (kept != null) return kept;
            // LoadImage replaces this placeholder's size with the image's own.
            Texture2D src = new Texture2D(4, 4, TextureFormat.RGBA32, false, bumps);
            if (!ImageConversion.LoadImage(src, File.ReadAllBytes(path))) throw new InvalidDataException("could not read " + file);
            Color32[] px = src.GetPixels32();
            // The red channel moves into alpha, green stays, and red and blue are set full. For
            // example, (128, 64, 200, 255) becomes (255, 64, 255, 128).
            if (bumps) for (int p = 0; p < px.Length; p++) px[p] = new Color32(255, px[p].g, 255, px[p].r);   //the game's own way of holding a normal map: green and alpha
            Texture2D square = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, bumps);
            square.name = "Natural Light " + file;
            square.wrapMode = TextureWrapMode.Clamp; square.filterMode = FilterMode.Trilinear; square.anisoLevel = 4;
            square.hideFlags = HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.Destroy(src);
            square.SetPixels32(px);
            // The mip levels are built before compressing so that every level gets compressed.
            square.Apply(true, false);
            // Compression failure is only logged; the picture is still used uncompressed.
            try { square.Compress(true); }
            catch (Exception e) { Keystone.Kit.Log("Natural Light", "could not squeeze " + file + ": " + e.Message); }
            // Keep must run before the final Apply, because that Apply makes the picture
            // non-readable and its raw data could no longer be copied.
            try { Keep(file, source, bumps, square); }
            catch (Exception) { }
            square.Apply(false, true);
            return square;
        }

        // A small picture of one colour.
        static Texture2D Flat(Color32 c)
        {
            // Sixteen pixels fill the 4x4 picture exactly.
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.name = "Natural Light flat"; t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            t.SetPixels32(new[] { c, c, c, c, c, c, c, c, c, c, c, c, c, c, c, c });
            t.Apply(false, true);
            return t;
        }

        static Material Make(string shader, Texture2D main, Texture2D bumps, Color spec, float shine)
        {
            Shader s = Shader.Find(shader);
            // A missing game shader aborts the whole read through Ready.
            if (s == null) throw new InvalidDataException("the game has no shader " + shader);
            Material m = new Material(s);
            m.name = "Natural Light floodlight " + shader;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.SetTexture("_MainTex", main);
            // The normal picture is optional; when null, the shader's own default is left in
            // place.
            if (bumps != null) m.SetTexture("_BumpMap", bumps);
            m.SetColor("_Color", Color.white);
            m.SetColor("_SpecColor", spec);
            m.SetFloat("_Shininess", shine);
            Plain(m);
            return m;
        }

        // The game's own shader for what gives light, with its glow picture.
        static Material Lamp(Texture2D main, Texture2D glow, Color spec, float shine)
        {
            Shader s = Shader.Find("KSP/Emissive/Specular");
            if (s == null) throw new InvalidDataException("the game has no shader KSP/Emissive/Specular");
            Material m = new Material(s);
            m.name = "Natural Light floodlight lamp";
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.SetTexture("_MainTex", main);
            m.SetTexture("_Emissive", glow);
            // Emission starts black, so a lamp made here does not glow.
            m.SetColor("_EmissiveColor", Color.black);
            m.SetColor("_Color", Color.white);
            m.SetColor("_SpecColor", spec);
            m.SetFloat("_Shininess", shine);
            Plain(m);
            return m;
        }

        // The glass: a see-through shader where the game has one, else none
        // at all, and the glass is left out.
        static Material Clear()
        {
            // Shaders are tried in order and the first one found is used.
            Shader s = Shader.Find("KSP/Alpha/Translucent Specular") ?? Shader.Find("KSP/Alpha/Translucent") ?? Shader.Find("Legacy Shaders/Transparent/Specular");
            // A null here makes Load drop the glass faces and note it in the log.
            if (s == null) return null;
            Material m = new Material(s);
            m.name = "Natural Light floodlight glass";
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // An alpha of 40 out of 255 keeps the glass mostly see-through.
            m.SetTexture("_MainTex", Flat(new Color32(150, 160, 168, 40)));
            m.SetColor("_Color", Color.white);
            // Not every fallback shader has specular properties, hence the checks.
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.9f, 0.9f, 0.9f));
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.97f);
            Plain(m);
            return m;
        }

        // The game's own part properties set to a plain look.
        static void Plain(Material m)
        {
            // Each property is set only when the shader has it, so this works for any of the
            // shaders used above.
            if (m.HasProperty("_Opacity")) m.SetFloat("_Opacity", 1);
            if (m.HasProperty("_RimFalloff")) m.SetFloat("_RimFalloff", 2);
            if (m.HasProperty("_RimColor")) m.SetColor("_RimColor", Color.black);
            if (m.HasProperty("_TemperatureColor")) m.SetColor("_TemperatureColor", Color.clear);
            if (m.HasProperty("_BurnColor")) m.SetColor("_BurnColor", Color.white);
        }
    }
}
