// Plain stand-in for Unity's Shader: Find knows a small set of built-in and game shader names
// (plus shaders loaded from stand-in asset bundles) and returns null for the rest; property ids
// and global values are kept.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader, known by name; it draws nothing.</summary>
    public sealed class Shader : Object
    {
        /// <summary>Stand-in only: the names Find answers (Unity's built-in and the game's shaders the plug-in asks for).</summary>
        public static readonly HashSet<string> Known = new HashSet<string>();

        static readonly string[] defaultKnown =
        {
            "Legacy Shaders/Particles/Additive",
            "Legacy Shaders/Transparent/Specular",
            "Unlit/Texture",
            "Unlit/Transparent Cutout",
            "Standard",
            "KSP/Particles/Additive",
            "KSP/Bumped Specular",
            "KSP/Emissive/Specular",
            "KSP/Alpha/Translucent Specular",
            "KSP/Alpha/Translucent",
            "KSP/Unlit",
        };

        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        static readonly PropertySheet globals = new PropertySheet();

        /// <summary>The properties the shader declares, at their default values.</summary>
        internal readonly PropertySheet defaults = new PropertySheet();

        static Shader() { ResetKnown(); }

        internal Shader(string name)
        {
            this.name = name;
            renderQueue = name.Contains("Cutout") ? 2450
                : name.Contains("Particles") || name.Contains("Transparent") || name.Contains("Alpha") || name.Contains("Translucent") ? 3000
                : 2000;
            Declare(name);
        }

        public bool isSupported { get { return !destroyed; } }

        /// <summary>The queue a material of this shader draws in unless it sets its own.</summary>
        public int renderQueue { get; }

        void Declare(string n)
        {
            if (n.Contains("Particles/Additive"))
            {
                defaults.SetColour(PropertyToID("_TintColor"), new Color(0.5f, 0.5f, 0.5f, 0.5f));
                defaults.textures[PropertyToID("_MainTex")] = null;
                defaults.floats[PropertyToID("_InvFade")] = 1f;
                return;
            }
            if (n == "Unlit/Texture" || n == "Unlit/Transparent Cutout" || n == "KSP/Unlit" || n.StartsWith("KSP/") || n.StartsWith("Legacy Shaders/") || n == "Standard")
            {
                defaults.textures[PropertyToID("_MainTex")] = null;
                if (n != "Unlit/Texture" && n != "Unlit/Transparent Cutout") defaults.SetColour(PropertyToID("_Color"), Color.white);
            }
            if (n.Contains("Cutout") || n == "Standard") defaults.floats[PropertyToID("_Cutoff")] = 0.5f;
            if (n.Contains("Specular"))
            {
                defaults.SetColour(PropertyToID("_SpecColor"), new Color(0.5f, 0.5f, 0.5f, 1f));
                defaults.floats[PropertyToID("_Shininess")] = 0.078125f;
            }
            if (n == "KSP/Bumped Specular" || n == "Standard") defaults.textures[PropertyToID("_BumpMap")] = null;
            if (n == "KSP/Emissive/Specular")
            {
                defaults.textures[PropertyToID("_Emissive")] = null;
                defaults.SetColour(PropertyToID("_EmissiveColor"), Color.black);
            }
        }

        /// <summary>The shader of that name, or null when there is none.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (loaded)
            {
                if (loaded.TryGetValue(name, out Shader s) && s != null) return s;
                if (!Known.Contains(name)) return null;
                s = new Shader(name);
                loaded[name] = s;
                return s;
            }
        }

        /// <summary>A shader read from a stand-in bundle; later Find calls see it, as they see loaded shaders in Unity.</summary>
        internal static Shader Load(string name)
        {
            lock (loaded)
            {
                if (loaded.TryGetValue(name, out Shader s) && s != null) return s;
                s = new Shader(name);
                loaded[name] = s;
                return s;
            }
        }

        /// <summary>A stable id for a property name (the same for the whole run).</summary>
        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = 1000 + ids.Count;
                    ids[name] = id;
                }
                return id;
            }
        }

        public static void SetGlobalFloat(int nameID, float value) { lock (globals) globals.floats[nameID] = value; }

        public static float GetGlobalFloat(int nameID) { lock (globals) return globals.Float(nameID); }

        public static float GetGlobalFloat(string name) { return GetGlobalFloat(PropertyToID(name)); }

        public static void SetGlobalVector(int nameID, Vector4 value) { lock (globals) globals.vectors[nameID] = value; }

        public static Vector4 GetGlobalVector(int nameID) { lock (globals) return globals.Vector(nameID); }

        public static Vector4 GetGlobalVector(string name) { return GetGlobalVector(PropertyToID(name)); }

        static void ResetKnown()
        {
            Known.Clear();
            foreach (string n in defaultKnown) Known.Add(n);
        }

        /// <summary>Forgets globals and loaded shaders and restores the known names; ids stay as they are.</summary>
        internal static void Reset()
        {
            lock (globals) globals.Clear();
            lock (loaded) loaded.Clear();
            ResetKnown();
        }
    }
}
