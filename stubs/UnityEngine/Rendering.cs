// Plain stand-in for UnityEngine.Rendering's CommandBuffer (records its calls, runs nothing),
// RenderTargetIdentifier and AsyncGPUReadback (answers at the start of the next Player.Frame with
// the texture's pixels as they were when asked), and for Unity.Collections.NativeArray.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    /// <summary>Where a command draws: a built-in target, a temporary's id, or a texture.</summary>
    public struct RenderTargetIdentifier
    {
        readonly BuiltinRenderTextureType type;
        readonly int id;
        readonly Texture texture;

        RenderTargetIdentifier(BuiltinRenderTextureType type, int id, Texture texture)
        {
            this.type = type;
            this.id = id;
            this.texture = texture;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type, 0, null); }

        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(BuiltinRenderTextureType.None, nameID, null); }

        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(BuiltinRenderTextureType.None, 0, tex); }

        public override string ToString()
        {
            if (!ReferenceEquals(texture, null)) return "texture '" + texture.name + "'";
            if (type != BuiltinRenderTextureType.None) return type.ToString();
            return "temporary " + id;
        }
    }

    /// <summary>A list of rendering commands; the stand-in records each call as a line of text.</summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<string> calls = new List<string>();

        public string name { get; set; } = "";

        /// <summary>Stand-in only: the calls recorded since the last Clear, e.g. "Blit CameraTarget -> temporary 1003".</summary>
        public IReadOnlyList<string> Recorded { get { return calls; } }

        public void Clear() { calls.Clear(); }

        public void Release() { calls.Clear(); }

        public void Dispose() { Release(); }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { calls.Add("Blit " + source + " -> " + dest); }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            calls.Add("ClearRenderTarget depth " + clearDepth + " colour " + clearColor + " " + backgroundColor);
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            calls.Add("DrawMesh '" + (mesh != null ? mesh.name : "null") + "' with '" + (material != null ? material.name : "null") + "' submesh " + submeshIndex + " pass " + shaderPass);
        }

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
        {
            calls.Add("GetTemporaryRT " + nameID + " " + width + "x" + height + " depth " + depthBuffer + " " + filter + " " + format);
        }

        public void ReleaseTemporaryRT(int nameID) { calls.Add("ReleaseTemporaryRT " + nameID); }

        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { calls.Add("SetGlobalTexture " + name + " = " + value); }

        public void SetRenderTarget(RenderTargetIdentifier rt) { calls.Add("SetRenderTarget " + rt); }
    }

    /// <summary>An answer to AsyncGPUReadback.Request.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class Job
        {
            internal byte[] data;
            internal bool error, done;
            internal Action<AsyncGPUReadbackRequest> callback;
        }

        readonly Job job;

        internal AsyncGPUReadbackRequest(Job job) { this.job = job; }

        internal Job Of { get { return job; } }

        public bool hasError { get { return job == null || job.error; } }

        /// <summary>The read pixels as T (e.g. ushort halves, four a pixel, for RGBAHalf).</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (job == null || !job.done || job.error || layer != 0) throw new InvalidOperationException("Cannot access the data as it is not available");
            int size = Marshal.SizeOf(typeof(T));
            T[] items = new T[job.data.Length / size];
            GCHandle pin = GCHandle.Alloc(items, GCHandleType.Pinned);
            try { Marshal.Copy(job.data, 0, pin.AddrOfPinnedObject(), items.Length * size); }
            finally { pin.Free(); }
            return new NativeArray<T>(items);
        }
    }

    /// <summary>Reads a texture back without waiting: the answer comes at the start of the next frame.</summary>
    public static class AsyncGPUReadback
    {
        static readonly List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();

        /// <summary>Copies the texture's level now (as the GPU would at this point) and answers next frame.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var job = new AsyncGPUReadbackRequest.Job { callback = callback };
            Color[] px = null;
            int w = 0, h = 0;
            if (SystemInfo.supportsAsyncGPUReadback && src != null && mipIndex == 0 && dstFormat != TextureFormat.DXT1 && dstFormat != TextureFormat.DXT5)
            {
                px = src is RenderTexture rt ? rt.Pixels() : src.Surface();
                w = src.width;
                h = src.height;
            }
            if (px == null) job.error = true;
            else job.data = Pixels.Encode(px, w, h, dstFormat);
            var request = new AsyncGPUReadbackRequest(job);
            lock (pending) pending.Add(request);
            return request;
        }

        /// <summary>Answers every request made before now (Player.Frame, before Start).</summary>
        internal static void CompletePending()
        {
            List<AsyncGPUReadbackRequest> now;
            lock (pending)
            {
                now = new List<AsyncGPUReadbackRequest>(pending);
                pending.Clear();
            }
            foreach (AsyncGPUReadbackRequest r in now)
            {
                r.Of.done = true;
                Action<AsyncGPUReadbackRequest> call = r.Of.callback;
                if (call != null) Player.Guard(() => call(r));
            }
        }

        internal static void Reset()
        {
            lock (pending) pending.Clear();
        }
    }
}

namespace Unity.Collections
{
    /// <summary>A plain array standing in for Unity's native array.</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        internal NativeArray(T[] items) { this.items = items; }

        public int Length { get { return items != null ? items.Length : 0; } }

        public T this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }
    }
}
