/*
 * Every late frame in any scene, while the dusk option is on and the camera is inside an
 * atmosphere, a brightness level for the galaxy cube is worked out and written as a _Color
 * property block on each of its renderers. The level starts from a table of how much of the galaxy
 * survives at a given sun height. That share is blended with full night according to the air
 * pressure at the camera, then gamma-encoded. It is then reduced by a smoothed glare that grows
 * while the sun is in the camera's view. The renderers are gathered once per cube instance and
 * reused until it changes.
 */
using System;
using UnityEngine;
using Keystone;

namespace NaturalLight
{
    // The galaxy behind the sky, seen from inside an atmosphere. The stars
    // fade as the sun comes up: how far depends on the sun's height and on
    // how thick the air around the camera is. They fade further while the
    // sun is in view.
    [KSPAddon(KSPAddon.Startup.AllGameScenes, false)]
    [DefaultExecutionOrder(100)]
    public sealed class Twilight : MonoBehaviour
    {
        /// <summary>
        /// The galaxy cube that faces was built from; a different instance triggers a rebuild.
        /// </summary>
        GalaxyCubeControl skyWas;
        Renderer[] faces = new Renderer[0];
        // The share of the galaxy kept, by the sun's height in degrees.
        static readonly float[] heights = { 15f, 0f, -3f, -6f, -9f, -12f, -15f, -18f };
        /// <summary>
        /// Each entry pairs with the height at the same index, down to eighteen degrees below the
        /// horizon, where the galaxy is kept whole.
        /// </summary>
        static readonly float[] kept = { 0.00003f, 0.015f, 0.03f, 0.07f, 0.17f, 0.36f, 0.7f, 1f };
        /// <summary>
        /// Static and cleared each frame, so _Color is the only property set on the faces.
        /// </summary>
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Smoothed glare carried between frames, from 0 to 0.6.
        /// </summary>
        float glare;

        void LateUpdate()
        {
            Work();
        }

        void Work()
        {
            var cube = GalaxyCubeControl.Instance;
            if (!Daylight.On || Daylight.Dusk == null || !(bool)Daylight.Dusk
                || cube == null || MapView.MapIsEnabled
                || Planetarium.fetch == null || Planetarium.fetch.Sun == null) return;
            Camera cam = HighLogic.LoadedSceneIsFlight && FlightCamera.fetch != null
                ? FlightCamera.fetch.mainCamera
                : (Keystone.Names.CameraNamed("Camera 00", true) ?? Camera.main);
            CelestialBody body = HighLogic.LoadedSceneIsFlight
                && FlightGlobals.ActiveVessel != null
                ? FlightGlobals.ActiveVessel.mainBody : FlightGlobals.GetHomeBody();
            if (cam == null || body == null || !body.atmosphere) return;
            Vector3d camPos = cam.transform.position;
            Vector3d from = camPos - body.position;
            double dist = from.magnitude;
            double alt = dist - body.Radius;
            // Above the top of the air nothing is written.
            if (alt >= body.atmosphereDepth) return;
            // The galaxy's renderers, apart from this mod's own.
            if (cube != skyWas)
            {
                skyWas = cube;
                Renderer[] all = cube.GetComponentsInChildren<Renderer>(true);
                // Counted first and then filled, so the array is exactly as long as the renderers
                // kept.
                int n = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && !all[i].name.StartsWith("Natural Light")) n++;
                }
                faces = new Renderer[n];
                n = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && !all[i].name.StartsWith("Natural Light")) faces[n++] = all[i];
                }
            }
            Vector3 up = (Vector3)(from / dist);
            Vector3d sunDir = Planetarium.fetch.Sun.position - camPos;
            // The sun's elevation above the local horizontal at the camera, in degrees; the clamp
            // keeps rounding from pushing Asin past ±1.
            float sunHigh = Mathf.Asin(Mathf.Clamp(Vector3.Dot(up, (Vector3)sunDir.normalized), -1f, 1f))
                * Mathf.Rad2Deg;
            // The air about the camera, in sea-level atmospheres over the
            // body's surface gravity.
            float air = (float)(body.GetPressure(System.Math.Max(0d, alt)) / 101.325
                / System.Math.Max(0.01, body.GeeASL));
            float share = Kept(sunHigh);
            // Without air the galaxy stays whole; with a full atmosphere it
            // keeps what the sun's height allows, and the air dims it too.
            float night = 1f / (1f + air * (1f / Mathf.Max(share, 1e-07f) - 1f));
            // A further dimming of 10^-0.1, about 0.79, per unit of air.
            night *= Mathf.Pow(10f, -0.1f * air);
            // The sun is up when it is above the body's horizon as seen from
            // the camera's height, and not eclipsed.
            double horizon = System.Math.Sqrt(System.Math.Max(0d,
                1d - System.Math.Pow(body.Radius / System.Math.Max(dist, body.Radius), 2d)));
            bool sunUp = Vector3.Dot(up, (Vector3)sunDir.normalized) > -horizon && Eclipse.Left > 0.01f;
            float want = 0f;
            if (sunUp)
            {
                // Glare while the sun is in view, easing off over twenty
                // degrees past the edge of the view.
                float off = Vector3.Angle(cam.transform.forward, (Vector3)sunDir);
                float half = cam.fieldOfView * 0.5f;
                // Inside half the field of view, want is 0.6. Past that, it comes from (off −
                // half) × 0.05, so five degrees out gives 0.45 and twenty or more gives 0.
                want = Mathf.Lerp(0.6f, 0f, off < half ? 0f : Mathf.Clamp01((off - half) * 0.05f));
            }
            // Easing that does not depend on frame rate: at sixty frames a second each frame
            // closes five per cent of the gap.
            glare = Mathf.Lerp(glare, want, 1f - Mathf.Pow(0.95f, Time.unscaledDeltaTime * 60f));
            // Glare takes at most sixty per cent off the gamma-encoded night level.
            float level = Mathf.Pow(Mathf.Clamp01(night), 0.45454544f) * Mathf.Clamp01(1f - glare);
            block.Clear();
            // A level of 0 gives the cube's minimum colour and 1 its maximum.
            block.SetColor("_Color", Color.Lerp(cube.minGalaxyColor, cube.maxGalaxyColor, level));
            for (int i = 0; i < faces.Length; i++)
            {
                if (faces[i] != null) faces[i].SetPropertyBlock(block);
            }
        }

        // The share of the galaxy kept at the sun's height, interpolated
        // in log space between the table's rows.
        static float Kept(float sunHigh)
        {
            // With the sun at or above 15 degrees, the table's smallest share is kept.
            if (sunHigh >= heights[0]) return kept[0];
            for (int i = 1; i < heights.Length; i++)
            {
                if (sunHigh >= heights[i])
                {
                    // At -4.5 degrees, i is 3 and t is 0.5, giving the geometric mean of 0.07 and
                    // 0.03, about 0.046.
                    float t = Mathf.Clamp01((sunHigh - heights[i]) / (heights[i - 1] - heights[i]));
                    return Mathf.Exp(Mathf.Lerp(Mathf.Log(kept[i]), Mathf.Log(kept[i - 1]), t));
                }
            }
            // Below -18 degrees the galaxy is kept whole.
            return kept[kept.Length - 1];
        }
    }
}
