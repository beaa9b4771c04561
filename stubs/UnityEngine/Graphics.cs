// Plain stand-in for Unity's Graphics, ImageConversion and AssetBundle: Blit copies pixels (scaled,
// with the source's filtering), DrawMesh is recorded, PNG/JPG decoding is real (StbImageSharp), and
// a bundle is a stand-in text file of shader names.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Immediate drawing: copies between textures, and meshes queued for this frame's cameras.</summary>
    public static class Graphics
    {
        /// <summary>Stand-in only: one DrawMesh call, as it was given.</summary>
        public sealed class DrawnMesh
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Material material;
            public int layer;
            public Camera camera;
            public int submeshIndex;
            public MaterialPropertyBlock properties;
            public ShadowCastingMode castShadows;
            public bool receiveShadows;
        }

        internal static readonly List<DrawnMesh> drawn = new List<DrawnMesh>();

        /// <summary>Stand-in only: the DrawMesh calls made since the current (or last) Player.Frame began.</summary>
        public static IReadOnlyList<DrawnMesh> Drawn { get { return drawn; } }

        /// <summary>Draws the source over the whole target: each target pixel samples the source at its centre.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            int w = dest.width, h = dest.height;
            Color[] into = dest.Pixels();
            Color[] made = new Color[into.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = source != null ? source.Sample((x + 0.5f) / w, (y + 0.5f) / h) : new Color(0f, 0f, 0f, 0f);
                    made[x + y * w] = Pixels.Store(dest.format, c);
                }
            Array.Copy(made, into, into.Length);
        }

        /// <summary>Queues a mesh to be drawn this frame (recorded in Drawn; the block is copied).</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
        {
            MaterialPropertyBlock copy = null;
            if (properties != null)
            {
                copy = new MaterialPropertyBlock();
                copy.sheet.CopyFrom(properties.sheet);
            }
            drawn.Add(new DrawnMesh
            {
                mesh = mesh, matrix = matrix, material = material, layer = layer, camera = camera,
                submeshIndex = submeshIndex, properties = copy, castShadows = castShadows, receiveShadows = receiveShadows,
            });
        }
    }

    /// <summary>Image files into textures.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (to ARGB32) or JPG (to RGB24) into the texture, resizing it; false if the bytes are no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool squeezed = tex.format == TextureFormat.DXT1 || tex.format == TextureFormat.DXT5;
            int w = image.Width, h = image.Height;
            Color32[] px = new Color32[w * h];
            // The file's rows run top down; Unity's run bottom up.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int at = ((h - 1 - y) * w + x) * 4;
                    px[x + y * w] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], png ? image.Data[at + 3] : (byte)255);
                }
            tex.Load(w, h, png ? TextureFormat.ARGB32 : TextureFormat.RGB24, px);
            if (squeezed) tex.Compress(true);
            return true;
        }
    }

    /// <summary>A stand-in bundle: a text file whose first line is "UnityStandInBundle" and whose other lines name shaders.</summary>
    public sealed class AssetBundle : Object
    {
        /// <summary>Stand-in only: the first line every stand-in bundle file starts with.</summary>
        public const string Mark = "UnityStandInBundle";

        static readonly HashSet<string> open = new HashSet<string>(StringComparer.Ordinal);

        readonly string path;
        readonly List<Shader> shaders = new List<Shader>();

        AssetBundle(string path) { this.path = path; }

        /// <summary>The bundle in the file, or null when it is missing, not a stand-in bundle, or already loaded.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (path == null || !File.Exists(path)) return null;
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception) { return null; }
            if (lines.Length == 0 || lines[0].Trim() != Mark) return null;
            string full = Path.GetFullPath(path);
            lock (open)
            {
                if (open.Contains(full)) { StandInLog.Error("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
                open.Add(full);
            }
            AssetBundle b = new AssetBundle(full) { name = Path.GetFileName(path) };
            for (int i = 1; i < lines.Length; i++)
            {
                string n = lines[i].Trim();
                if (n.Length > 0) b.shaders.Add(Shader.Load(n));
            }
            return b;
        }

        internal static void Reset()
        {
            lock (open) open.Clear();
        }

        /// <summary>Every asset of type T in the bundle (only shaders exist in stand-in bundles).</summary>
        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> found = new List<T>();
            if (!destroyed)
                foreach (Shader s in shaders)
                    if (s is T t && s != null) found.Add(t);
            return found.ToArray();
        }

        /// <summary>Closes the bundle; with true the shaders loaded from it are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (destroyed) return;
            if (unloadAllLoadedObjects)
                foreach (Shader s in shaders) Object.DestroyNow(s);
            lock (open) open.Remove(path);
            OnDestroyed();
        }
    }
}
