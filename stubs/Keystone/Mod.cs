// A small working replacement of Keystone's settings page (Mod) and its settings (Toggle, Slider,
// Choice), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Keystone
{
    /// <summary>
    /// A mod's settings page: its settings in the order they were made, each under the heading
    /// current when it was made and marked advanced or not, and the readout it shows.
    /// </summary>
    public class Mod
    {
        private readonly List<Setting> entries = new List<Setting>();
        private readonly Dictionary<string, Setting> byKey = new Dictionary<string, Setting>(StringComparer.Ordinal);
        private string heading = "";
        private bool advanced;
        private Action panel;

        /// <summary>The last fault of the panel callback, so that it is logged once.</summary>
        internal string LastFault;

        internal Mod(string name, string version, string description)
        {
            Name = name;
            Version = version;
        }

        /// <summary>The name the page was registered under.</summary>
        public string Name { get; }

        /// <summary>The version given at registration.</summary>
        public string Version { get; }

        /// <summary>The settings, in the order they were made (stand-in only).</summary>
        public IReadOnlyList<Setting> Entries => entries;

        /// <summary>
        /// The readout, called while the panel is drawn in the IMGUI pass. Null shows nothing.
        /// </summary>
        public Action Panel
        {
            get => panel;
            set
            {
                panel = value;
                // The panel object may have gone with a reset world: this page brings it back.
                if (value != null && Kit.Find(Name) == this) Kit.MakePanel();
            }
        }

        /// <summary>Makes a boolean setting.</summary>
        public Toggle Toggle(string key, string label, bool defaultValue, string help)
        {
            if (Existing(key, out Toggle old)) return old;
            return Add(new Toggle(this, key, label, help, defaultValue));
        }

        /// <summary>
        /// Makes a numeric setting in [min, max], shown with the given unit suffix and number of
        /// decimals.
        /// </summary>
        public Slider Slider(string key, string label, float defaultValue, float min, float max, string unit, int decimals, string help)
        {
            if (Existing(key, out Slider old)) return old;
            return Add(new Slider(this, key, label, help, defaultValue, min, max, unit, decimals));
        }

        /// <summary>Makes a one-of-N setting whose value is the chosen option's index.</summary>
        public Choice Choice(string key, string label, int defaultIndex, string[] options, string help)
        {
            if (Existing(key, out Choice old)) return old;
            return Add(new Choice(this, key, label, help, defaultIndex, options));
        }

        /// <summary>Starts a section: the settings made after it come under this heading.</summary>
        public void Heading(string text)
        {
            heading = text ?? "";
        }

        /// <summary>Marks the settings made after it as advanced.</summary>
        public void Advanced()
        {
            advanced = true;
        }

        /// <summary>Ends the run of advanced settings.</summary>
        public void Simple()
        {
            advanced = false;
        }

        /// <summary>Records the value a toggle takes in the faster preset.</summary>
        public void Faster(Toggle setting, string value)
        {
            if (setting == null) throw new ArgumentNullException(nameof(setting));
            if (setting.Mod != this) throw new ArgumentException("The toggle " + setting.Key + " is not on the page " + Name + ".");
            setting.Faster = value;
        }

        /// <summary>The value kept for this key, as text, or null when none is kept.</summary>
        public string Kept(string key)
        {
            return Kit.KeptValue(Name, key);
        }

        /// <summary>The setting with this key, or null (stand-in only).</summary>
        public Setting Find(string key)
        {
            return key != null && byKey.TryGetValue(key, out Setting setting) ? setting : null;
        }

        public override string ToString()
        {
            return Name + " " + Version;
        }

        /// <summary>Gives a kept value to the live setting with this key, if there is one.</summary>
        internal void Apply(string key, string value)
        {
            Setting setting = Find(key);
            if (setting != null) Give(setting, value);
        }

        private bool Existing<T>(string key, out T old) where T : Setting
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            old = null;
            if (!byKey.TryGetValue(key, out Setting setting)) return false;
            // The same key made again gives back the same handle; as another kind it is an error.
            old = setting as T;
            if (old == null) throw new ArgumentException("The page " + Name + " already has a " + setting.Kind + " with the key " + key + ".");
            return true;
        }

        private T Add<T>(T setting) where T : Setting
        {
            setting.Heading = heading;
            setting.Advanced = advanced;
            entries.Add(setting);
            byKey[setting.Key] = setting;
            string value = Kit.KeptValue(Name, setting.Key);
            if (value != null) Give(setting, value);
            return setting;
        }

        private void Give(Setting setting, string value)
        {
            if (!setting.Take(value))
                Kit.Log("Keystone", Name + ": the kept value \"" + value + "\" does not fit the " + setting.Kind + " " + setting.Key + ", which stays " + setting.Text + ".");
        }
    }

    /// <summary>One setting on a page (stand-in only as a public base type).</summary>
    public abstract class Setting
    {
        internal Setting(Mod mod, string key, string label, string help)
        {
            Mod = mod;
            Key = key;
            Label = label ?? "";
        }

        /// <summary>The page it is on.</summary>
        public Mod Mod { get; }

        /// <summary>The key its value is kept under.</summary>
        public string Key { get; }

        /// <summary>The caption.</summary>
        public string Label { get; }

        /// <summary>The heading it comes under ("" before the first heading).</summary>
        public string Heading { get; internal set; } = "";

        /// <summary>True when it was made in a run of advanced settings.</summary>
        public bool Advanced { get; internal set; }

        /// <summary>The value it takes in the faster preset, or null.</summary>
        public string Faster { get; internal set; }

        /// <summary>"toggle", "slider" or "choice".</summary>
        public abstract string Kind { get; }

        /// <summary>The current value as text: "True"/"False", the number, or the option.</summary>
        public abstract string Text { get; }

        /// <summary>
        /// Takes a value given as text; null goes back to the default. False, and no change, when
        /// the text does not fit.
        /// </summary>
        internal abstract bool Take(string text);

        public override string ToString()
        {
            return Label + ": " + Text + (Advanced ? " (advanced)" : "");
        }
    }

    /// <summary>A boolean setting; reads as bool.</summary>
    public class Toggle : Setting
    {
        internal Toggle(Mod mod, string key, string label, string help, bool defaultValue)
            : base(mod, key, label, help)
        {
            Default = defaultValue;
            Value = defaultValue;
        }

        /// <summary>The current value.</summary>
        public bool Value { get; private set; }

        /// <summary>The default it was made with (stand-in only).</summary>
        public bool Default { get; }

        public override string Kind => "toggle";

        public override string Text => Value ? "True" : "False";

        internal override bool Take(string text)
        {
            if (text == null) { Value = Default; return true; }
            string t = text.Trim();
            if (bool.TryParse(t, out bool b)) { Value = b; return true; }
            if (t == "1") { Value = true; return true; }
            if (t == "0") { Value = false; return true; }
            return false;
        }

        /// <summary>The current value (a null toggle throws, as any null handle does).</summary>
        public static implicit operator bool(Toggle t)
        {
            return t.Value;
        }
    }

    /// <summary>A numeric setting within [Min, Max]; reads as float.</summary>
    public class Slider : Setting
    {
        internal Slider(Mod mod, string key, string label, string help, float defaultValue, float min, float max, string unit, int decimals)
            : base(mod, key, label, help)
        {
            Min = Math.Min(min, max);
            Max = Math.Max(min, max);
            Unit = unit ?? "";
            Decimals = Math.Max(0, decimals);
            Default = Clamp(defaultValue);
            Value = Default;
        }

        /// <summary>The current value, within [Min, Max] (stand-in only; the plug-in casts).</summary>
        public float Value { get; private set; }

        /// <summary>The default it was made with, clamped (stand-in only).</summary>
        public float Default { get; }

        /// <summary>The least value (stand-in only).</summary>
        public float Min { get; }

        /// <summary>The greatest value (stand-in only).</summary>
        public float Max { get; }

        /// <summary>The suffix shown after the value (stand-in only).</summary>
        public string Unit { get; }

        /// <summary>The decimals shown (stand-in only).</summary>
        public int Decimals { get; }

        public override string Kind => "slider";

        public override string Text => Value.ToString("F" + Decimals, CultureInfo.InvariantCulture);

        public override string ToString()
        {
            return Label + ": " + Text + Unit + (Advanced ? " (advanced)" : "");
        }

        internal override bool Take(string text)
        {
            if (text == null) { Value = Default; return true; }
            if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || float.IsNaN(v))
                return false;
            Value = Clamp(v);
            return true;
        }

        private float Clamp(float v)
        {
            if (float.IsNaN(v)) return Min;
            return v < Min ? Min : v > Max ? Max : v;
        }

        /// <summary>The current value (a null slider throws, as any null handle does).</summary>
        public static implicit operator float(Slider s)
        {
            return s.Value;
        }
    }

    /// <summary>A one-of-N setting; Value is the chosen option's index.</summary>
    public class Choice : Setting
    {
        private readonly string[] options;

        internal Choice(Mod mod, string key, string label, string help, int defaultIndex, string[] options)
            : base(mod, key, label, help)
        {
            this.options = options != null ? (string[])options.Clone() : new string[0];
            Default = Clamp(defaultIndex);
            Value = Default;
        }

        /// <summary>The index of the chosen option.</summary>
        public int Value { get; private set; }

        /// <summary>The default index, clamped (stand-in only).</summary>
        public int Default { get; }


        public override string Kind => "choice";

        public override string Text =>
            Value >= 0 && Value < options.Length ? options[Value] : Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Takes an index or an option's text (case ignored); an index is clamped.</summary>
        internal override bool Take(string text)
        {
            if (text == null) { Value = Default; return true; }
            string t = text.Trim();
            for (int i = 0; i < options.Length; i++)
            {
                if (string.Equals(options[i], t, StringComparison.OrdinalIgnoreCase)) { Value = i; return true; }
            }
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
            {
                Value = Clamp(index);
                return true;
            }
            return false;
        }

        private int Clamp(int index)
        {
            if (options.Length == 0) return 0;
            return index < 0 ? 0 : index >= options.Length ? options.Length - 1 : index;
        }
    }
}
