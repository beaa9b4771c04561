// Plain stand-in for Unity's Transform: a real scene graph (parent and children) with local and
// world position, rotation and scale, the two matrices, and the point/direction conversions.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale of a GameObject, relative to its parent.</summary>
    public class Transform : Component
    {
        Vector3 localPos = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform above;
        readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        /// <summary>The children at this moment (a copy, so the graph may change while walking it).</summary>
        internal List<Transform> Children() { return new List<Transform>(children); }

        public Transform parent
        {
            get { return above; }
            set { SetParent(value, true); }
        }

        /// <summary>Stand-in convenience as in Unity: the number of children.</summary>
        public int childCount { get { return children.Count; } }

        /// <summary>The child at the given index.</summary>
        public Transform GetChild(int index) { return children[index]; }

        /// <summary>Moves under p; with worldPositionStays the world pose is kept, else the local one.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;
            if (ReferenceEquals(p, above)) return;
            if (p != null && p.IsChildOf(this)) { StandInLog.Error("SetParent: a transform cannot be parented under itself or its own children."); return; }
            Vector3 wPos = position;
            Quaternion wRot = rotation;
            Vector3 wScale = lossyScale;
            if (above != null) above.children.Remove(this);
            above = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wPos;
                rotation = wRot;
                if (p == null) localScl = wScale;
                else
                {
                    Vector3 ps = p.lossyScale;
                    localScl = new Vector3(Div(wScale.x, ps.x), Div(wScale.y, ps.y), Div(wScale.z, ps.z));
                }
            }
            if (gameObject != null && gameObject.activeInHierarchy) Player.AwakeTree(gameObject);
        }

        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        public Vector3 localPosition
        {
            get { return localPos; }
            set { localPos = value; }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value; }
        }

        public Vector3 localScale
        {
            get { return localScl; }
            set { localScl = value; }
        }

        public Vector3 position
        {
            get { return above == null ? localPos : above.localToWorldMatrix.MultiplyPoint3x4(localPos); }
            set { localPos = above == null ? value : above.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return above == null ? localRot : above.rotation * localRot; }
            set { localRot = above == null ? value : Quaternion.Inverse(above.rotation) * value; }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Local to world: the parents' matrices times this TRS.</summary>
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TRS(localPos, localRot, localScl);
                return above == null ? own : above.localToWorldMatrix * own;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        /// <summary>The world scale as Unity approximates it: the diagonal of the world matrix with the rotation taken out.</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (above == null) return localScl;
                Matrix4x4 unturned = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * localToWorldMatrix;
                return new Vector3(unturned.m00, unturned.m11, unturned.m22);
            }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }

        public Vector3 InverseTransformPoint(Vector3 position) { return worldToLocalMatrix.MultiplyPoint3x4(position); }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (Transform t = this; t != null; t = t.above)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>The descendant at a path of child names separated by '/', or null.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform at = this;
            foreach (string step in n.Split('/'))
            {
                if (step.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in at.children)
                    if (c.name == step) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }
    }
}
