// Plain stand-in for Unity's Mesh, CombineInstance and MeshFilter: vertex arrays, submesh index
// lists, bounds, and mesh combining, with Unity's checks on array sizes and indices.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Vertices with their attributes and one index list per submesh (all triangles).</summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uv0 = new Vector2[0];
        Vector2[] uv1 = new Vector2[0];
        Color[] cols = new Color[0];
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        Bounds box;

        public Mesh() { }

        /// <summary>The vertices and index lists themselves, for the mesh collider.</summary>
        internal Vector3[] Verts { get { return verts; } }

        internal List<int[]> Subs { get { return subs; } }

        /// <summary>
        /// The format is only stored. No member here reads it, so no vertex-count limit follows
        /// from it. Unity rejects vertex arrays too large for 16-bit indices while the format is
        /// UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>False once UploadMeshData(true) has dropped the CPU copy.</summary>
        public bool isReadable { get; private set; } = true;

        public int vertexCount { get { return verts.Length; } }

        public Bounds bounds
        {
            get { return box; }
            set { box = value; }
        }

        bool Readable(string what)
        {
            if (isReadable) return true;
            StandInLog.Error("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        bool Fits(int length, string what)
        {
            if (length == verts.Length) return true;
            StandInLog.Error("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public Vector3[] vertices
        {
            get { return Readable("vertices") ? Copy(verts) : new Vector3[0]; }
            set { verts = Copy(value); }
        }

        public Vector3[] normals
        {
            get { return Readable("normals") ? Copy(norms) : new Vector3[0]; }
            set { if (value == null || value.Length == 0) norms = new Vector3[0]; else if (Fits(value.Length, "normals")) norms = Copy(value); }
        }

        public Vector4[] tangents
        {
            get { return Readable("tangents") ? Copy(tans) : new Vector4[0]; }
            set { if (value == null || value.Length == 0) tans = new Vector4[0]; else if (Fits(value.Length, "tangents")) tans = Copy(value); }
        }

        public Vector2[] uv
        {
            get { return Readable("uv") ? Copy(uv0) : new Vector2[0]; }
            set { if (value == null || value.Length == 0) uv0 = new Vector2[0]; else if (Fits(value.Length, "uv")) uv0 = Copy(value); }
        }

        public Vector2[] uv2
        {
            get { return Readable("uv2") ? Copy(uv1) : new Vector2[0]; }
            set { if (value == null || value.Length == 0) uv1 = new Vector2[0]; else if (Fits(value.Length, "uv2")) uv1 = Copy(value); }
        }

        public Color[] colors
        {
            get { return Readable("colors") ? Copy(cols) : new Color[0]; }
            set { if (value == null || value.Length == 0) cols = new Color[0]; else if (Fits(value.Length, "colors")) cols = Copy(value); }
        }

        public Color32[] colors32
        {
            get
            {
                if (!Readable("colors")) return new Color32[0];
                Color32[] c = new Color32[cols.Length];
                for (int i = 0; i < c.Length; i++) c[i] = Pixels.To32(cols[i]);
                return c;
            }
            set
            {
                if (value == null || value.Length == 0) { cols = new Color[0]; return; }
                if (!Fits(value.Length, "colors")) return;
                cols = new Color[value.Length];
                for (int i = 0; i < value.Length; i++) cols[i] = new Color(value[i].r / 255f, value[i].g / 255f, value[i].b / 255f, value[i].a / 255f);
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }

        public void SetColors(List<Color> inColors) { colors = inColors?.ToArray(); }

        /// <summary>Texture coordinates of channel 0 (uv) or 1 (uv2); the stand-in keeps only those two.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts channels 0 to 7. Here a channel other than 0 or 1, negative ones
            // included, gets only this warning, and its coordinates are dropped.
            if (channel == 0) uv = uvs?.ToArray();
            else if (channel == 1) uv2 = uvs?.ToArray();
            else StandInLog.Warning("Mesh.SetUVs: the stand-in keeps uv channels 0 and 1 only.");
        }

        public int subMeshCount
        {
            get { return subs.Count; }
            set
            {
                if (value < 0) return;
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add(new int[0]);
            }
        }

        /// <summary>Every submesh's triangles, one after another; setting makes one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                if (!Readable("triangles")) return new int[0];
                List<int> all = new List<int>();
                foreach (int[] s in subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                int[] t = Copy(value);
                if (!Indices(t)) return;
                subs.Clear();
                subs.Add(t);
                RecalculateBounds();
            }
        }

        bool Indices(int[] t)
        {
            if (t.Length % 3 != 0) { StandInLog.Error("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t)
                if (i < 0 || i >= verts.Length) { StandInLog.Error("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles?.ToArray(), submesh, true); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Count) { StandInLog.Error("Failed setting triangles. Submesh index is out of bounds."); return; }
            int[] t = Copy(triangles);
            if (!Indices(t)) return;
            subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return Readable("triangles") ? Copy(subs[submesh]) : new int[0];
        }

        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return (uint)subs[submesh].Length;
        }

        public MeshTopology GetTopology(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            // This is always Triangles, since the stub keeps each submesh only as a triangle list
            // checked by Indices. Unity returns the topology each submesh was set with, which may
            // also be points, lines, line strips or quads.
            return MeshTopology.Triangles;
        }

        /// <summary>Empties the vertex data and the index lists.</summary>
        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            tans = new Vector4[0];
            uv0 = new Vector2[0];
            uv1 = new Vector2[0];
            cols = new Color[0];
            for (int s = 0; s < subs.Count; s++) subs[s] = new int[0];
            box = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// The body is empty here. In Unity this marks the mesh as one that will be updated often,
        /// so its buffers suit frequent changes; no member of this stub reads such a hint.
        /// </summary>
        public void MarkDynamic() { }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // In Unity this call sends the mesh data to the GPU at once. Here nothing is uploaded,
            // and the call only clears isReadable when asked. After that, every array getter logs
            // an error and returns an empty array, and CombineMeshes skips the mesh.
            if (markNoLongerReadable) isReadable = false;
        }

        /// <summary>The box round the vertices the submeshes use (all vertices when there are no indices).</summary>
        public void RecalculateBounds()
        {
            bool any = false;
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            foreach (Vector3 v in verts)
            {
                if (!any) { lo = hi = v; any = true; continue; }
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Appends the instances' meshes (through their matrices); merged into one submesh or one submesh each.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Vector4> t = new List<Vector4>();
            List<Vector2> u0 = new List<Vector2>(), u1 = new List<Vector2>();
            List<Color> c = new List<Color>();
            bool hasN = false, hasT = false, hasU0 = false, hasU1 = false, hasC = false;
            foreach (CombineInstance ci in combine)
                if (ci.mesh != null)
                {
                    hasN |= ci.mesh.norms.Length > 0; hasT |= ci.mesh.tans.Length > 0; hasU0 |= ci.mesh.uv0.Length > 0;
                    hasU1 |= ci.mesh.uv1.Length > 0; hasC |= ci.mesh.cols.Length > 0;
                }
            List<int> merged = new List<int>();
            List<int[]> each = new List<int[]>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) { StandInLog.Error("Combine mesh: a mesh is null."); continue; }
                if (!m.isReadable) { StandInLog.Error("Cannot combine mesh that does not allow access: " + m.name); continue; }
                if (ci.subMeshIndex < 0 || ci.subMeshIndex >= m.subs.Count) { StandInLog.Error("Submesh index " + ci.subMeshIndex + " is invalid for mesh " + m.name); continue; }
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 turn = mat.inverse.transpose;
                int start = v.Count;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m.verts[i]));
                    if (hasN) n.Add(i < m.norms.Length ? turn.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                    if (hasT)
                    {
                        Vector4 a = i < m.tans.Length ? m.tans[i] : new Vector4(0f, 0f, 0f, 0f);
                        Vector3 d = mat.MultiplyVector(new Vector3(a.x, a.y, a.z)).normalized;
                        t.Add(new Vector4(d.x, d.y, d.z, a.w));
                    }
                    if (hasU0) u0.Add(i < m.uv0.Length ? m.uv0[i] : new Vector2(0f, 0f));
                    if (hasU1) u1.Add(i < m.uv1.Length ? m.uv1[i] : new Vector2(0f, 0f));
                    if (hasC) c.Add(i < m.cols.Length ? m.cols[i] : Color.white);
                }
                int[] src = m.subs[ci.subMeshIndex], moved = new int[src.Length];
                for (int i = 0; i < src.Length; i++) moved[i] = src[i] + start;
                if (mergeSubMeshes) merged.AddRange(moved);
                else each.Add(moved);
            }
            Clear();
            verts = v.ToArray(); norms = n.ToArray(); tans = t.ToArray(); uv0 = u0.ToArray(); uv1 = u1.ToArray(); cols = c.ToArray();
            subs.Clear();
            if (mergeSubMeshes) subs.Add(merged.ToArray());
            else subs.AddRange(each);
            if (subs.Count == 0) subs.Add(new int[0]);
            RecalculateBounds();
        }
    }

    /// <summary>One mesh (a submesh of it) and its matrix, for Mesh.CombineMeshes.</summary>
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }

        public int subMeshIndex { get; set; }

        public Matrix4x4 transform { get; set; }
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
