// Plain stand-in for Unity's Camera: the camera list and callbacks, its settings, perspective and
// orthographic projection done for real, command buffers kept per event; drawing draws nothing
// but runs the per-camera callbacks and clears the target texture.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A camera; Player.Frame runs each enabled one's callbacks in depth order.</summary>
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called for every camera before it culls (each frame, and on Render).</summary>
        public static CameraCallback onPreCull;

        /// <summary>Called for every camera before it draws.</summary>
        public static CameraCallback onPreRender;

        /// <summary>The camera drawing right now (set during the callbacks), else null.</summary>
        public static Camera current { get; internal set; }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                    if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        /// <summary>Every enabled camera on an active object, by depth (then creation).</summary>
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> found = new List<Camera>();
                foreach (GameObject go in GameObject.All())
                {
                    if (!go.activeInHierarchy) continue;
                    foreach (Component c in go.components)
                        if (c is Camera cam && cam.enabled && !cam.destroyed) found.Add(cam);
                }
                found.Sort((a, b) => a.depth != b.depth ? a.depth.CompareTo(b.depth) : a.seq.CompareTo(b.seq));
                return found.ToArray();
            }
        }

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        float? fixedAspect;
        bool drawing;

        public float depth { get; set; }

        public int cullingMask { get; set; } = -1;

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public RenderTexture targetTexture { get; set; }

        public bool allowHDR { get; set; } = true;

        public bool allowMSAA { get; set; } = true;

        public bool useOcclusionCulling { get; set; } = true;

        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        public DepthTextureMode depthTextureMode { get; set; } = DepthTextureMode.None;

        /// <summary>Width over height: the target's unless set.</summary>
        public float aspect
        {
            get { return fixedAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
            set { fixedAspect = value; }
        }

        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }

        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        /// <summary>OpenGL-style projection, as Unity reports it.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                Matrix4x4 p = new Matrix4x4();
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic)
                {
                    p.m00 = 1f / (orthographicSize * aspect);
                    p.m11 = 1f / orthographicSize;
                    p.m22 = -2f / (f - n);
                    p.m23 = -(f + n) / (f - n);
                    p.m33 = 1f;
                }
                else
                {
                    float cot = 1f / (float)System.Math.Tan(fieldOfView * 0.5 * System.Math.PI / 180.0);
                    p.m00 = cot / aspect;
                    p.m11 = cot;
                    p.m22 = -(f + n) / (f - n);
                    p.m23 = -2f * f * n / (f - n);
                    p.m32 = -1f;
                }
                return p;
            }
        }

        /// <summary>A point in the camera's own frame (x right, y up, z ahead), scale ignored.</summary>
        Vector3 Seen(Vector3 world)
        {
            return Quaternion.Inverse(transform.rotation) * (world - transform.position);
        }

        /// <summary>(0,0) bottom left to (1,1) top right; z is the distance ahead of the camera in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = Seen(position);
            float x, y;
            if (orthographic)
            {
                x = v.x / (orthographicSize * aspect);
                y = v.y / orthographicSize;
            }
            else
            {
                float tan = (float)System.Math.Tan(fieldOfView * 0.5 * System.Math.PI / 180.0);
                x = v.x / (v.z * tan * aspect);
                y = v.y / (v.z * tan);
            }
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, v.z);
        }

        /// <summary>Whether a world box may be in view: false only when all its corners lie outside one side.</summary>
        internal bool MaySee(Bounds b)
        {
            Vector3 lo = b.min, hi = b.max;
            float tan = (float)System.Math.Tan(fieldOfView * 0.5 * System.Math.PI / 180.0), a = aspect;
            int[] outside = new int[6];
            for (int i = 0; i < 8; i++)
            {
                Vector3 v = Seen(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                float wx = orthographic ? orthographicSize * a : v.z * tan * a;
                float wy = orthographic ? orthographicSize : v.z * tan;
                if (v.z < nearClipPlane) outside[0]++;
                if (v.z > farClipPlane) outside[1]++;
                if (v.x < -wx) outside[2]++;
                if (v.x > wx) outside[3]++;
                if (v.y < -wy) outside[4]++;
                if (v.y > wy) outside[5]++;
            }
            foreach (int count in outside)
                if (count == 8) return false;
            return true;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out List<CommandBuffer> list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out List<CommandBuffer> list)) list.RemoveAll(b => ReferenceEquals(b, buffer));
        }

        /// <summary>The buffers on that event, in the order they were added.</summary>
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            return buffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : new CommandBuffer[0];
        }

        /// <summary>Draws now (nothing is drawn): the callbacks run and the target is cleared.</summary>
        public void Render()
        {
            Pass();
        }

        public void RenderWithShader(Shader shader, string replacementTag)
        {
            Pass();
        }

        /// <summary>Renders the faces named in the mask (one callback pass each) into a cube target.</summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask)
        {
            if (cubemap == null) return false;
            RenderTexture was = targetTexture;
            try
            {
                targetTexture = cubemap;
                for (int face = 0; face < 6; face++)
                    if ((faceMask & (1 << face)) != 0) Pass();
            }
            finally { targetTexture = was; }
            return true;
        }

        /// <summary>One camera pass: onPreCull, OnWillRenderObject on what it sees, onPreRender, then the clear.</summary>
        internal void Pass()
        {
            if (drawing) return;
            drawing = true;
            Camera was = current;
            current = this;
            try
            {
                CameraCallback preCull = onPreCull;
                if (preCull != null) Player.Guard(() => preCull(this));
                List<GameObject> seen = new List<GameObject>();
                foreach (Renderer r in Player.Renderers())
                {
                    if (!r.Drawable() || (cullingMask & (1 << r.gameObject.layer)) == 0 || !MaySee(r.bounds)) continue;
                    r.visible = true;
                    if (!seen.Contains(r.gameObject)) seen.Add(r.gameObject);
                }
                foreach (GameObject go in seen)
                    if (go != null) Player.WillRender(go);
                CameraCallback preRender = onPreRender;
                if (preRender != null) Player.Guard(() => preRender(this));
                if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                    targetTexture.Fill(backgroundColor);
            }
            finally
            {
                current = was;
                drawing = false;
            }
        }
    }
}
