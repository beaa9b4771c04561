// Plain stand-in for Unity's Material and MaterialPropertyBlock: named shader properties held as
// values (colours and vectors share one table, as in Unity), nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Shader property values by id: floats, vectors (colours too), textures and texture scale/offset.</summary>
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Vector4> scaleOffsets = new Dictionary<int, Vector4>();

        internal bool Empty { get { return floats.Count == 0 && vectors.Count == 0 && textures.Count == 0 && scaleOffsets.Count == 0; } }

        internal bool Has(int id) { return floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id); }

        internal void Clear()
        {
            floats.Clear();
            vectors.Clear();
            textures.Clear();
            scaleOffsets.Clear();
        }

        internal void CopyFrom(PropertySheet other)
        {
            Clear();
            foreach (var p in other.floats) floats[p.Key] = p.Value;
            foreach (var p in other.vectors) vectors[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
            foreach (var p in other.scaleOffsets) scaleOffsets[p.Key] = p.Value;
        }

        internal float Float(int id) { return floats.TryGetValue(id, out float v) ? v : 0f; }

        internal Vector4 Vector(int id) { return vectors.TryGetValue(id, out Vector4 v) ? v : new Vector4(0f, 0f, 0f, 0f); }

        internal Color Colour(int id) { Vector4 v = Vector(id); return new Color(v.x, v.y, v.z, v.w); }

        /// <summary>
        /// Colours are stored exactly as given, with r, g, b and a in x, y, z and w, and GetColor
        /// reads them back unchanged. Unity instead converts a colour from sRGB to linear when the
        /// project uses linear colour space, so in such a project a colour read back through
        /// GetVector can differ from the one that was set.
        /// </summary>
        internal void SetColour(int id, Color c) { vectors[id] = new Vector4(c.r, c.g, c.b, c.a); }

        internal Texture Texture(int id) { return textures.TryGetValue(id, out Texture t) ? t : null; }

        internal Vector4 ScaleOffset(int id) { return scaleOffsets.TryGetValue(id, out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f); }
    }

    /// <summary>A shader with property values.</summary>
    public class Material : Object
    {
        static readonly int mainTex = Shader.PropertyToID("_MainTex");
        static readonly int mainColor = Shader.PropertyToID("_Color");

        internal readonly PropertySheet sheet = new PropertySheet();
        Shader used;
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new System.ArgumentNullException(nameof(shader), "Creating a material with a null shader.");
            this.shader = shader;
        }

        /// <summary>A copy of the source: its shader, values, queue and name.</summary>
        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            used = source.used;
            sheet.CopyFrom(source.sheet);
            queue = source.queue;
            name = source.name;
        }

        /// <summary>Setting the shader adds the properties it declares (at their defaults) that the material lacks.</summary>
        public Shader shader
        {
            get { return used; }
            set
            {
                used = value;
                if (value == null) return;
                foreach (var p in value.defaults.floats) if (!sheet.Has(p.Key)) sheet.floats[p.Key] = p.Value;
                foreach (var p in value.defaults.vectors) if (!sheet.Has(p.Key)) sheet.vectors[p.Key] = p.Value;
                foreach (var p in value.defaults.textures) if (!sheet.Has(p.Key)) sheet.textures[p.Key] = p.Value;
            }
        }

        /// <summary>The material's own queue, or the shader's when it has none (-1).</summary>
        public int renderQueue
        {
            get { return queue >= 0 ? queue : used != null ? used.renderQueue : 2000; }
            set { queue = value; }
        }

        /// <summary>True when the shader declares the property or the material has been given a value for it.</summary>
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        public bool HasProperty(int nameID) { return sheet.Has(nameID) || (used != null && used.defaults.Has(nameID)); }

        public Texture mainTexture
        {
            get { return sheet.Texture(mainTex); }
            set { sheet.textures[mainTex] = value; }
        }

        public Color color
        {
            get { return sheet.Colour(mainColor); }
            set { sheet.SetColour(mainColor, value); }
        }

        public void SetColor(string name, Color value) { sheet.SetColour(Shader.PropertyToID(name), value); }

        public void SetColor(int nameID, Color value) { sheet.SetColour(nameID, value); }

        public Color GetColor(string name) { return sheet.Colour(Shader.PropertyToID(name)); }

        public Color GetColor(int nameID) { return sheet.Colour(nameID); }

        public void SetFloat(string name, float value) { sheet.floats[Shader.PropertyToID(name)] = value; }

        public float GetFloat(string name) { return sheet.Float(Shader.PropertyToID(name)); }

        public void SetVector(string name, Vector4 value) { sheet.vectors[Shader.PropertyToID(name)] = value; }

        public Vector4 GetVector(string name) { return sheet.Vector(Shader.PropertyToID(name)); }

        public void SetTexture(string name, Texture value) { sheet.textures[Shader.PropertyToID(name)] = value; }

        public Texture GetTexture(string name) { return sheet.Texture(Shader.PropertyToID(name)); }

        public Vector2 GetTextureOffset(string name) { Vector4 st = sheet.ScaleOffset(Shader.PropertyToID(name)); return new Vector2(st.z, st.w); }

        public Vector2 GetTextureScale(string name) { Vector4 st = sheet.ScaleOffset(Shader.PropertyToID(name)); return new Vector2(st.x, st.y); }
    }

    /// <summary>Per-renderer property values laid over the materials'.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();

        public bool isEmpty { get { return sheet.Empty; } }

        public void Clear() { sheet.Clear(); }

        public void SetColor(string name, Color value) { sheet.SetColour(Shader.PropertyToID(name), value); }

        public void SetColor(int nameID, Color value) { sheet.SetColour(nameID, value); }

        public Color GetColor(string name) { return sheet.Colour(Shader.PropertyToID(name)); }

        public Color GetColor(int nameID) { return sheet.Colour(nameID); }

        public void SetFloat(int nameID, float value) { sheet.floats[nameID] = value; }

        public void SetTexture(string name, Texture value) { sheet.textures[Shader.PropertyToID(name)] = value; }

        public Texture GetTexture(string name) { return sheet.Texture(Shader.PropertyToID(name)); }
    }
}
