// A small working replacement of Keystone's kit (settings pages, the log and the on-screen panel),
// written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    /// <summary>
    /// The entry point: settings pages by name, the log, and the one panel object that draws
    /// every page's readout in the IMGUI pass.
    /// </summary>
    public static class Kit
    {
        private static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>(StringComparer.Ordinal);
        private static readonly List<Mod> order = new List<Mod>();
        private static readonly Dictionary<string, Dictionary<string, string>> kept =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static GameObject panel;

        /// <summary>What Log wrote, one "[who] message" a call (stand-in only).</summary>
        public static List<string> Lines { get; } = new List<string>();

        /// <summary>The pages registered now, in the order they were registered (stand-in only).</summary>
        public static IReadOnlyList<Mod> Pages => order;

        /// <summary>
        /// Makes the page for a mod, replacing any page registered under the same name, and makes
        /// sure the panel object exists.
        /// </summary>
        public static Mod Register(string name, string version, string description)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            Mod mod = new Mod(name, version ?? "", description ?? "");
            if (mods.TryGetValue(name, out Mod old)) order.Remove(old);
            mods[name] = mod;
            order.Add(mod);
            MakePanel();
            return mod;
        }

        /// <summary>The page registered under this name, or null.</summary>
        public static Mod Find(string name)
        {
            if (name == null) return null;
            return mods.TryGetValue(name, out Mod mod) ? mod : null;
        }

        /// <summary>Writes "[who] message" to the console and to Lines.</summary>
        public static void Log(string who, string message)
        {
            string line = "[" + who + "] " + message;
            Lines.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>
        /// Keeps a value for a setting, as a value saved in an earlier session would be (stand-in
        /// only). It overrides the default when the setting is made, and changes the live
        /// setting at once when it already exists.
        /// </summary>
        public static void Keep(string mod, string key, string value)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (!kept.TryGetValue(mod, out Dictionary<string, string> values))
            {
                values = new Dictionary<string, string>(StringComparer.Ordinal);
                kept[mod] = values;
            }
            values[key] = value;
            Mod page = Find(mod);
            if (page != null) page.Apply(key, value);
        }

        /// <summary>
        /// Forgets every page, kept value, log line, the weather and the film back end, and
        /// destroys the panel object: a fresh Keystone for a fresh world (stand-in only).
        /// </summary>
        public static void Reset()
        {
            mods.Clear();
            order.Clear();
            kept.Clear();
            Lines.Clear();
            if (panel != null) UnityEngine.Object.Destroy(panel);
            panel = null;
            Weather.Clear();
            Film.Reset();
        }

        /// <summary>The value kept for a mod's setting, or null.</summary>
        internal static string KeptValue(string mod, string key)
        {
            if (mod == null || key == null) return null;
            return kept.TryGetValue(mod, out Dictionary<string, string> values) && values.TryGetValue(key, out string value)
                ? value : null;
        }

        /// <summary>Makes the panel object once (again after it was destroyed).</summary>
        internal static void MakePanel()
        {
            if (panel != null) return;
            panel = new GameObject("Keystone");
            UnityEngine.Object.DontDestroyOnLoad(panel);
            panel.AddComponent<KitPanel>();
        }

        /// <summary>Calls each page's Panel, in the order the pages were registered.</summary>
        internal static void DrawPanels()
        {
            Mod[] pages = order.ToArray();
            foreach (Mod page in pages)
            {
                Action draw = page.Panel;
                if (draw == null) continue;
                try
                {
                    draw();
                    page.LastFault = null;
                }
                catch (Exception e)
                {
                    // Logged once while the same fault repeats, not every frame.
                    string fault = e.GetType().Name + ": " + e.Message;
                    if (page.LastFault != fault) Log("Keystone", page.Name + "'s panel failed: " + fault);
                    page.LastFault = fault;
                }
            }
        }
    }

    /// <summary>The panel object's behaviour: draws the pages' readouts in the IMGUI pass.</summary>
    internal sealed class KitPanel : MonoBehaviour
    {
        private void OnGUI()
        {
            Kit.DrawPanels();
        }
    }

    /// <summary>The style the readouts draw their labels in.</summary>
    public static class Host
    {
        private static GUIStyle small;

        /// <summary>A small label style (11 points, wrapping).</summary>
        public static GUIStyle Small
        {
            get
            {
                if (small == null) small = new GUIStyle { fontSize = 11, wordWrap = true };
                return small;
            }
        }
    }
}
