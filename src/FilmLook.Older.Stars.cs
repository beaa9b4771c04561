/*
 * Fades the sky's galaxy brightness toward a wanted level, remembering the first seen maximum
 * colour once for all instances as the full-brightness end.
 */
using UnityEngine;
using Unity.Collections;

namespace NaturalLight
{
    public sealed partial class FilmLook
    {
        private float found = float.NaN;
        private float view = float.NaN;
        private float stars = 1f;
        private static Color starsWere;
        private static bool starsKept;

        private void Stars(float wanted, bool atOnce = false)
        {
            var galaxy = GalaxyCubeControl.Instance;
            if (galaxy == null) return;
            if (!starsKept)
            {
                starsWere = galaxy.maxGalaxyColor;
                starsKept = true;
            }
            // Dims at 1.6 per second but brightens at 0.35, with each frame's step capped at 0.1
            // s: 1 to 0 takes about 0.6 s, and back about 2.9 s.
            stars = atOnce
                ? wanted
                : Mathf.MoveTowards(stars, wanted, ((wanted < stars) ? 1.6f : 0.35f) * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            galaxy.maxGalaxyColor = Color.Lerp(galaxy.minGalaxyColor, starsWere, Mathf.Clamp01(stars));
        }
    }
}
