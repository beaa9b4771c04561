// Plain stand-in for Unity's Physics queries (Raycast, CheckBox), RaycastHit and Collider, with the
// stand-in-only colliders BoxCollider, SphereCollider and MeshCollider tested for real in world
// space through their transforms. As in Unity, a ray starting inside a box or sphere does not hit
// it, and mesh colliders are hit from their front faces only.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What a ray hit.</summary>
    public struct RaycastHit
    {
        /// <summary>
        /// Only point, normal, distance and collider are kept in this stub; Unity's RaycastHit also
        /// gives transform, rigidbody, triangleIndex, barycentricCoordinate and texture
        /// coordinates.
        /// </summary>
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; internal set; }
    }

    /// <summary>A shape the physics queries see; the stand-in's shapes are BoxCollider, SphereCollider and MeshCollider.</summary>
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The nearest hit along a ray (unit direction) within reach, as a distance and world normal.</summary>
        internal abstract bool Ray(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal);

        /// <summary>Whether the shape overlaps a box given by its centre, three unit axes and half sizes.</summary>
        internal abstract bool Overlaps(Vector3 centre, Vector3[] axes, Vector3 half);

        internal static Vector3[] BoxCorners(Vector3 centre, Vector3[] axes, Vector3 half)
        {
            Vector3[] c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = centre + axes[0] * ((i & 1) == 0 ? -half.x : half.x) + axes[1] * ((i & 2) == 0 ? -half.y : half.y) + axes[2] * ((i & 4) == 0 ? -half.z : half.z);
            return c;
        }

        /// <summary>True when the two point sets' projections on the axis do not meet.</summary>
        internal static bool Apart(Vector3 axis, Vector3[] a, Vector3[] b)
        {
            if (axis.sqrMagnitude < 1e-12f) return false;
            float aLo = float.MaxValue, aHi = float.MinValue, bLo = float.MaxValue, bHi = float.MinValue;
            foreach (Vector3 p in a) { float d = Vector3.Dot(p, axis); aLo = Math.Min(aLo, d); aHi = Math.Max(aHi, d); }
            foreach (Vector3 p in b) { float d = Vector3.Dot(p, axis); bLo = Math.Min(bLo, d); bHi = Math.Max(bHi, d); }
            return aHi < bLo || bHi < aLo;
        }

        /// <summary>Separating-axis test of two convex point sets with the given face normals and edge directions.</summary>
        internal static bool Meet(Vector3[] a, Vector3[] aFaces, Vector3[] aEdges, Vector3[] b, Vector3[] bFaces, Vector3[] bEdges)
        {
            foreach (Vector3 n in aFaces) if (Apart(n, a, b)) return false;
            foreach (Vector3 n in bFaces) if (Apart(n, a, b)) return false;
            foreach (Vector3 e in aEdges)
                foreach (Vector3 f in bEdges)
                    if (Apart(Vector3.Cross(e, f), a, b)) return false;
            return true;
        }
    }

    /// <summary>Stand-in only: a box in the object's space.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Ray(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float near = float.MinValue, far = float.MaxValue;
            int axis = -1;
            float sign = 0f;
            for (int k = 0; k < 3; k++)
            {
                float ok = k == 0 ? o.x : k == 1 ? o.y : o.z, dk = k == 0 ? d.x : k == 1 ? d.y : d.z;
                float lk = k == 0 ? lo.x : k == 1 ? lo.y : lo.z, hk = k == 0 ? hi.x : k == 1 ? hi.y : hi.z;
                if (Math.Abs(dk) < 1e-12f)
                {
                    if (ok < lk || ok > hk) return false;
                    continue;
                }
                float t1 = (lk - ok) / dk, t2 = (hk - ok) / dk;
                float enter = Math.Min(t1, t2), leave = Math.Max(t1, t2);
                if (enter > near) { near = enter; axis = k; sign = dk > 0 ? -1f : 1f; }
                far = Math.Min(far, leave);
            }
            if (axis < 0 || near > far || near < 0f || near > reach) return false;
            distance = near;
            Vector3 n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            normal = toLocal.transpose.MultiplyVector(n).normalized;
            return true;
        }

        internal override bool Overlaps(Vector3 centre, Vector3[] axes, Vector3 half)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3[] mine = new Vector3[8];
            Vector3 h = size * 0.5f;
            for (int i = 0; i < 8; i++)
                mine[i] = toWorld.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            Vector3[] edges = { toWorld.MultiplyVector(Vector3.right), toWorld.MultiplyVector(Vector3.up), toWorld.MultiplyVector(Vector3.forward) };
            Vector3[] faces = { Vector3.Cross(edges[1], edges[2]), Vector3.Cross(edges[2], edges[0]), Vector3.Cross(edges[0], edges[1]) };
            return Meet(BoxCorners(centre, axes, half), axes, axes, mine, faces, edges);
        }
    }

    /// <summary>Stand-in only: a sphere in the object's space, scaled by the largest axis of the object's scale.</summary>
    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        void World(out Vector3 c, out float r)
        {
            c = transform.TransformPoint(center);
            Vector3 s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        internal override bool Ray(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            World(out Vector3 c, out float r);
            Vector3 m = origin - c;
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(m, direction);
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > reach) return false;
            distance = t;
            normal = (origin + direction * t - c).normalized;
            return true;
        }

        internal override bool Overlaps(Vector3 centre, Vector3[] axes, Vector3 half)
        {
            World(out Vector3 c, out float r);
            Vector3 rel = c - centre;
            float x = Vector3.Dot(rel, axes[0]), y = Vector3.Dot(rel, axes[1]), z = Vector3.Dot(rel, axes[2]);
            float dx = x - Math.Max(-half.x, Math.Min(half.x, x));
            float dy = y - Math.Max(-half.y, Math.Min(half.y, y));
            float dz = z - Math.Max(-half.z, Math.Min(half.z, z));
            return dx * dx + dy * dy + dz * dz <= r * r;
        }
    }

    /// <summary>Stand-in only: the triangles of a mesh in the object's space.</summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        List<Vector3[]> Triangles(out bool mirrored)
        {
            List<Vector3[]> tris = new List<Vector3[]>();
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            mirrored = toWorld.determinant < 0f;
            if (sharedMesh == null) return tris;
            Vector3[] v = sharedMesh.Verts;
            foreach (int[] sub in sharedMesh.Subs)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                    tris.Add(new[] { toWorld.MultiplyPoint3x4(v[sub[i]]), toWorld.MultiplyPoint3x4(v[sub[i + 1]]), toWorld.MultiplyPoint3x4(v[sub[i + 2]]) });
            return tris;
        }

        internal override bool Ray(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal)
        {
            distance = float.MaxValue;
            normal = Vector3.zero;
            bool any = false;
            foreach (Vector3[] t in Triangles(out bool mirrored))
            {
                Vector3 e1 = t[1] - t[0], e2 = t[2] - t[0];
                Vector3 face = Vector3.Cross(e1, e2);
                if (mirrored) face = -face;
                if (Vector3.Dot(face, direction) >= 0f) continue;
                Vector3 p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = origin - t[0];
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(direction, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float d = Vector3.Dot(e2, q) * inv;
                if (d < 0f || d > reach || d >= distance) continue;
                distance = d;
                normal = face.normalized;
                any = true;
            }
            if (!any) distance = 0f;
            return any;
        }

        internal override bool Overlaps(Vector3 centre, Vector3[] axes, Vector3 half)
        {
            Vector3[] box = BoxCorners(centre, axes, half);
            foreach (Vector3[] t in Triangles(out bool mirrored))
            {
                Vector3[] edges = { t[1] - t[0], t[2] - t[1], t[0] - t[2] };
                if (Meet(box, axes, axes, t, new[] { Vector3.Cross(edges[0], edges[1]) }, edges)) return true;
            }
            return false;
        }
    }

    /// <summary>Ray and overlap queries against the enabled colliders of active objects.</summary>
    public static class Physics
    {
        /// <summary>
        /// A trigger collider is left out only for QueryTriggerInteraction.Ignore, so UseGlobal
        /// acts as Collide here and consults no Physics.queriesHitTriggers setting. Unity reads
        /// that setting for UseGlobal; its default of true gives the same result until a script
        /// turns it off.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (GameObject go in GameObject.All())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                    if (c is Collider col && col.enabled && !col.destroyed && !(col.isTrigger && q == QueryTriggerInteraction.Ignore))
                        yield return col;
            }
        }

        static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = new RaycastHit();
            if (direction.sqrMagnitude < 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f) return false;
            Vector3 d = direction.normalized;
            bool any = false;
            float best = maxDistance;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (!c.Ray(origin, d, best, out float dist, out Vector3 n)) continue;
                if (any && dist >= best) continue;
                any = true;
                best = dist;
                hitInfo = new RaycastHit { point = origin + d * dist, normal = n, distance = dist, collider = c };
            }
            return any;
        }

        /// <summary>
        /// This stub has only these three Raycast overloads, and each needs every argument. Unity
        /// also has Ray-based overloads and forms without hitInfo or a mask, and gives default
        /// values for maxDistance, layerMask and queryTriggerInteraction.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Cast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>Whether any collider overlaps the box (centre, half sizes, turn).</summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3[] axes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            foreach (Collider c in Candidates(layermask, queryTriggerInteraction))
                if (c.Overlaps(center, axes, halfExtents)) return true;
            return false;
        }
    }
}
