// Plain stand-in for Unity's Renderer family (MeshRenderer, SkinnedMeshRenderer,
// ParticleSystemRenderer), LODGroup/LOD, Animator and Animation: settings, materials, property
// blocks and world bounds computed from the mesh through the transform; nothing drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>What draws a GameObject: its materials, per-renderer property blocks and settings.</summary>
    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        readonly PropertySheet whole = new PropertySheet();
        readonly Dictionary<int, PropertySheet> perMaterial = new Dictionary<int, PropertySheet>();

        /// <summary>Set while a camera pass of this frame drew it.</summary>
        internal bool visible;

        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        /// <summary>Whether a camera drew it in the last camera step (Player.Frame step 4 or a Camera.Render).</summary>
        public bool isVisible { get { return visible && !destroyed; } }

        public int lightmapIndex { get; set; } = -1;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        /// <summary>The first material, or null.</summary>
        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        /// <summary>The mesh drawn, in the object's own space (null for particle renderers).</summary>
        internal virtual Mesh Drawn() { return null; }

        /// <summary>Whether a camera would draw it at all (on, active, not forced off, with something to draw).</summary>
        internal virtual bool Drawable()
        {
            return enabled && !forceRenderingOff && !destroyed && gameObject != null && gameObject.activeInHierarchy && Drawn() != null;
        }

        /// <summary>The world box round the mesh's bounds through the transform (a point at the position when there is no mesh).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = Drawn();
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = m.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Vector3 lo = local.min, hi = local.max;
                Bounds b = new Bounds(toWorld.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }

        /// <summary>Copies the block's values onto the renderer; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) whole.Clear();
            else whole.CopyFrom(properties.sheet);
        }

        /// <summary>As above for one material index.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { perMaterial.Remove(materialIndex); return; }
            if (!perMaterial.TryGetValue(materialIndex, out PropertySheet sheet)) perMaterial[materialIndex] = sheet = new PropertySheet();
            sheet.CopyFrom(properties.sheet);
        }

        /// <summary>Clears the block and fills it with the renderer's values.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.sheet.CopyFrom(whole);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (perMaterial.TryGetValue(materialIndex, out PropertySheet sheet)) properties.sheet.CopyFrom(sheet);
            else properties.sheet.Clear();
        }
    }

    /// <summary>Draws the mesh of the MeshFilter beside it.</summary>
    public class MeshRenderer : Renderer
    {
        internal override Mesh Drawn()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh : null;
        }
    }

    /// <summary>Draws a skinned mesh; the stand-in poses it with its own transform only.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>The mesh drawn (Unity's member; the world-maker sets it).</summary>
        public Mesh sharedMesh { get; set; }

        internal override Mesh Drawn() { return sharedMesh != null ? sharedMesh : null; }
    }

    /// <summary>Draws a particle system; the stand-in has no particles, so its bounds are a point at its position.</summary>
    public class ParticleSystemRenderer : Renderer
    {
        internal override bool Drawable()
        {
            return enabled && !forceRenderingOff && !destroyed && gameObject != null && gameObject.activeInHierarchy;
        }
    }

    /// <summary>One level of detail: from what screen height on, and what it draws.</summary>
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    /// <summary>Levels of detail held as given.</summary>
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];

        public float size { get; set; } = 1f;

        public void SetLODs(LOD[] lods) { this.lods = lods == null ? new LOD[0] : (LOD[])lods.Clone(); }

        /// <summary>Sets size to the largest side of the box round every level's renderers, in local space.</summary>
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds all = new Bounds();
            foreach (LOD l in lods)
                if (l.renderers != null)
                    foreach (Renderer r in l.renderers)
                    {
                        if (r == null) continue;
                        Bounds b = r.bounds;
                        if (!any) { all = b; any = true; }
                        else all.Encapsulate(b);
                    }
            if (!any) return;
            Vector3 s = transform.lossyScale;
            float scale = System.Math.Max(System.Math.Abs(s.x), System.Math.Max(System.Math.Abs(s.y), System.Math.Abs(s.z)));
            Vector3 extent = all.size;
            float biggest = System.Math.Max(extent.x, System.Math.Max(extent.y, extent.z));
            size = scale > 0f ? biggest / scale : biggest;
        }
    }

    /// <summary>Plays animations (a type name only to the plug-in).</summary>
    public class Animator : Behaviour
    {
    }

    /// <summary>Legacy animation (a type name only to the plug-in).</summary>
    public class Animation : Behaviour
    {
    }
}
