/*
 * Every half second the flight scene is searched for particle renderers whose materials count as
 * smoke, and each one found is remembered with the tint its shared material had. Each late frame a
 * sky colour is built from the sun and the ambient light and capped at Day. For each puff, light
 * from nearby engine flames and floodlights is added, the sum is turned into a grey, and the
 * puff's own tint times that grey goes into a property block on its renderer. The shared material
 * is never written, so clearing the blocks in Back restores every puff.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Keystone;

namespace NaturalLight
{
    // Quiet smoke gets the light that falls on it: the day's, the lamps'
    // that reach up to it, and a floodlight's close by. Its whites stop at
    // a light of fifty-five per cent grey. The smoke is shared, so when the
    // smoke lighting is not wanted any more, the plumes are set back the way
    // they were, in the actual colour each puff was spawned with.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class LitSmoke : MonoBehaviour
    {
        /// <summary>
        /// A one-line summary of the last frame, left empty whenever no smoke was tinted.
        /// </summary>
        public static string Report = "";

        // The light at which quiet smoke shows its own colour. Brighter
        // light is scaled down to it.
        const float Day = 0.55f;

        /// <summary>
        /// One tracked renderer: Of is the shared material it had when found, so a later swap can
        /// be noticed, and Its is that material's tint, the colour every lit tint is multiplied
        /// from.
        /// </summary>
        sealed class Puff
        {
            public ParticleSystemRenderer Shows;
            public Material Of;
            public Color Its;
        }

        readonly List<Puff> puffs = new List<Puff>();
        /// <summary>
        /// Instance IDs of the tracked renderers, rebuilt on each Look so that renderers already
        /// tracked are skipped in constant time.
        /// </summary>
        readonly HashSet<int> known = new HashSet<int>();
        /// <summary>
        /// Reused for every puff each frame, so no block is allocated per renderer.
        /// </summary>
        MaterialPropertyBlock block;
        float nextLook;
        /// <summary>
        /// Shader property ID of _TintColor, looked up once and used both to read spawn tints and
        /// to write lit ones.
        /// </summary>
        int tint;

        void Awake()
        {
            Daylight.Setup();
            tint = Shader.PropertyToID("_TintColor");
            block = new MaterialPropertyBlock();
        }

        void OnDestroy()
        {
            // Clearing the blocks here hands the shared smoke back untinted when the flight scene
            // ends.
            Back();
            Report = "";
        }

        // Alpha-blended particle materials that have a tint, apart from the
        // weather's and the ocean's.
        static bool Smoke(Material m)
        {
            // The null checks come first, because the name checks below read both the material and
            // its shader.
            if (m == null || m.shader == null || !m.HasProperty("_TintColor")) return false;
            string n = m.name;
            if (n.StartsWith("NaturalWeather")) return false;
            if (n.StartsWith("Natural Ocean")) return false;
            string s = m.shader.name;
            return s.Contains("Alpha Blended")
                && (s.StartsWith("KSP/") || s.StartsWith("Particles/")
                    || s.StartsWith("Legacy Shaders/Particles/") || s.StartsWith("Mobile/Particles/"));
        }

        // Drops the puffs that are gone or have changed material, and picks
        // up new smoke along with the tint it was spawned with.
        void Look()
        {
            // A renderer whose material changed is dropped, and its block cleared, since its stored
            // tint belongs to the old material; the loop below picks it up again with the new one
            // if that still counts as smoke.
            puffs.RemoveAll(
                delegate(Puff p) { bool changed = p.Shows != null && p.Shows.sharedMaterial != p.Of; if (changed) p.Shows.SetPropertyBlock(null); return changed || p.Shows == null; });
            known.Clear();
            for (int i = 0; i < puffs.Count; i++) known.Add(puffs[i].Shows.GetInstanceID());
            var all = UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>();
            for (int i = 0; i < all.Length; i++)
            {
                var r = all[i];
                if (r == null || known.Contains(r.GetInstanceID())) continue;
                Material m = r.sharedMaterial;
                if (!Smoke(m)) continue;
                puffs.Add(new Puff { Shows = r, Of = m, Its = m.GetColor(tint) });
                known.Add(r.GetInstanceID());
            }
        }

        void LateUpdate()
        {
            // Nothing to do while the smoke lighting is switched off, the
            // scene is not near, or the map is open. Any puffs that were
            // tinted are handed back as they were.
            if (!Daylight.On || Daylight.Smoke == null || !Daylight.Smoke
                || !Daylight.Near || MapView.MapIsEnabled)
            {
                if (puffs.Count > 0) Back();
                Report = "";
                return;
            }
            if (Time.unscaledTime > nextLook)
            {
                // Unscaled time keeps the search running every half second even while the game is
                // paused or time is warped.
                nextLook = Time.unscaledTime + 0.5f;
                Look();
            }
            if (puffs.Count == 0) { Report = ""; return; }
            var sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            // The sun's colour at sixty per cent of its light's intensity, plus the light all
            // around.
            Color sky = (sun != null ? Daylight.Sunlight.linear * (sun.intensity * 0.6f) : Color.black)
                + Daylight.Around;
            // Rec. 709 luminance weights give the brightness of the sky light.
            float lit = 0.2126f * sky.r + 0.7152f * sky.g + 0.0722f * sky.b;
            // At lit 1.1, for example, the colour is halved, leaving a brightness of exactly 0.55.
            if (lit > Day) sky *= Day / lit;
            // dark is 0 in full day and 1 with no light; at lit 0.275 it is 0.5. Flames and
            // floodlights are scaled by it, so they only show as the day fades.
            float dark = 1f - Mathf.Clamp01(lit / Day);
            int shown = 0;
            Color landed = Color.black;
            for (int i = 0; i < puffs.Count; i++)
            {
                var p = puffs[i];
                // Hidden or inactive puffs keep whatever block they last had and are not counted.
                if (p.Shows == null || !p.Shows.enabled || !p.Shows.gameObject.activeInHierarchy) continue;
                Vector3 at = p.Shows.transform.position;
                Color light = sky;
                // The lamps of the ships about you, for any puff near
                // enough to be lit by one.
                foreach (var f in EngineLamps.Flames)
                {
                    // Falls from 1 at the flame to 0 at its Reach, which is taken as at least one
                    // metre. Halfway out, 0.5 squared times 0.2 adds five per cent of the flame's
                    // light, before dark.
                    float close = 1f - Mathf.Clamp01((f.At - at).magnitude
                        / Mathf.Max(f.Reach, 1f));
                    light += f.Light * (0.2f * close * close * dark);
                }
                // A floodlight's too, fading out between forty and a
                // hundred and twenty metres.
                foreach (var g in Floodlights.Lit)
                    light += Floodlights.LampColour.linear
                        * (0.12f * g.On * dark * (1f - Mathf.Clamp01(((g.At - at).magnitude - 40f) / 80f)));
                var grey = new Color(Shown(light.r), Shown(light.g), Shown(light.b));
                // Its own colour through the grey falling on it, its own
                // alpha kept.
                var colour = new Color(p.Its.r * grey.r, p.Its.g * grey.g, p.Its.b * grey.b, p.Its.a);
                // Reading the renderer's block first keeps any other properties it already holds.
                p.Shows.GetPropertyBlock(block);
                block.SetColor(tint, colour);
                p.Shows.SetPropertyBlock(block);
                // The report describes the first puff shown this frame.
                if (shown == 0) landed = grey;
                shown++;
            }
            Report = shown > 0
                ? "Smoke takes " + Mathf.RoundToInt(100f
                    * (0.2126f * landed.r + 0.7152f * landed.g + 0.0722f * landed.b))
                    + "% of the light of day (" + shown + " sources of it)."
                : "";
        }

        // The light as a share of Day, gamma-encoded and clamped.
        static float Shown(float light)
        {
            // A light of 0.55 gives 1 and no light gives the 0.06 floor. The 1.25 ceiling is
            // reached near 0.9, so smoke can be lit a little past its own colour but never goes
            // fully black.
            return Mathf.Clamp(Mathf.Pow(Mathf.Max(light, 0f) / Day, 0.45454544f), 0.06f, 1.25f);
        }

        // Every puff back the way its shader spawned it, and forgotten.
        void Back()
        {
            for (int i = 0; i < puffs.Count; i++)
            {
                // A null block clears the renderer's overrides, so the shared material's tint
                // shows again.
                if (puffs[i].Shows != null) puffs[i].Shows.SetPropertyBlock(null);
            }
            puffs.Clear();
            known.Clear();
        }
    }
}
