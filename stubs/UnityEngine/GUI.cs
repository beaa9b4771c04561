// Plain stand-in for Unity's immediate-mode GUI as far as the plug-in draws with it: GUILayout.Label
// records its text in GUILayout.Shown (cleared by Player.Frame before the OnGUI step).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Automatic-layout GUI calls.</summary>
    public static class GUILayout
    {
        /// <summary>Stand-in only: the texts Label drew in the last OnGUI step, in order.</summary>
        public static readonly List<string> Shown = new List<string>();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Shown.Add(text);
        }
    }

    /// <summary>How GUI text looks (held, not used).</summary>
    public class GUIStyle
    {
        public GUIStyle() { }

        public int fontSize { get; set; }

        public bool wordWrap { get; set; }
    }

    /// <summary>A layout option (width, height ...), held not used.</summary>
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }
}
