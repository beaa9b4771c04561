/*
 * Meters how bright the camera's view is from the small half-float texture that the command buffer
 * built in Hook fills each frame. Update keeps that buffer last among the camera's
 * after-forward-alpha buffers and calls Read while the eye setting is unset or positive. Read
 * fetches the texture either through an asynchronous GPU readback every 0.12 s or through a
 * blocking ReadPixels every 0.3 s. Either way the pixels end in Weigh, which leaves the figures
 * LateUpdate turns into an exposure: the lit share, a centre-weighted brightness, the median, the
 * brightest few pixels with and without the sun's disc, and the glare away from the sun.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalLight
{
    public sealed partial class FilmLook
    {
        /// <summary>
        /// Share of the centre-weighted view whose light is at least 2e-05, from 0 to 1.
        /// </summary>
        private float filled;
        /// <summary>
        /// Unscaled time before which Read returns at once.
        /// </summary>
        private float nextRead;
        /// <summary>
        /// True while a readback request is outstanding, so at most one is in flight.
        /// </summary>
        private bool asking;
        private Color[] dots;
        /// <summary>
        /// Sorted in place by Weigh, so after each call it is ordered by brightness, not by pixel
        /// position.
        /// </summary>
        private float[] lights;
        /// <summary>
        /// Sized for every pixel, but only its first awayCount entries belong to the last call of
        /// Weigh.
        /// </summary>
        private float[] away;
        /// <summary>
        /// Viewport position of the sun, set in LateUpdate; z at or below 0 means no pixel is
        /// treated as sun.
        /// </summary>
        private Vector3 sunIn;
        private float top;
        private float topAway;
        private float glaring;
        private float middling;

        private void Update()
        {
            // At most once a second, if some other buffer was added after grab, removing and
            // re-adding grab moves it back to the end of the event's list.
            if (metered != null && grab != null && Time.unscaledTime - orderLooked > 1f)
            {
                orderLooked = Time.unscaledTime;
                var came = metered.GetCommandBuffers(CameraEvent.AfterForwardAlpha);
                if (came.Length != 0 && (came[came.Length - 1] != grab))
                {
                    metered.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, grab);
                    metered.AddCommandBuffer(CameraEvent.AfterForwardAlpha, grab);
                }
            }
            if (metered != null && (Daylight.Eye == null || (float)Daylight.Eye > 0f)) Read();
        }

        private void Read()
        {
            // Nothing is read before Hook has made both textures and the small one exists on the
            // GPU.
            if (small == null || read == null || !small.IsCreated() || Time.unscaledTime < nextRead) return;
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                // The next slot is set even while a request is pending; asking then makes that
                // call skip without requesting.
                nextRead = Time.unscaledTime + 0.12f;
                if (!asking)
                {
                    asking = true;
                    // The size is taken now, so the callback decodes with the size that was
                    // requested even if small is rebuilt meanwhile.
                    int w = small.width, h = small.height;
                    AsyncGPUReadback.Request(small, 0, TextureFormat.RGBAHalf, got =>
                    {
                        asking = false;
                        // Unity's destroyed-object comparison makes a callback arriving after the
                        // component is gone do nothing.
                        if (got.hasError || this == null) return;
                        try
                        {
                            NativeArray<ushort> halves = got.GetData<ushort>(0);
                            // RGBAHalf gives four ushort halves per pixel; a shorter buffer is
                            // dropped and the last figures stay.
                            if (halves.Length < w * h * 4) return;
                            if (dots == null || dots.Length != w * h) dots = new Color[w * h];
                            for (int i = 0; i < w * h; i++)
                            {
                                dots[i] = new Color(
                                    Mathf.HalfToFloat(halves[i * 4]),
                                    Mathf.HalfToFloat(halves[i * 4 + 1]),
                                    Mathf.HalfToFloat(halves[i * 4 + 2]),
                                    1f);
                            }
                            Weigh(dots, w, h);
                        }
                        catch (Exception) { }
                    });
                }
                return;
            }
            // ReadPixels waits on the GPU, hence the slower 0.3 s pace; a thrown exception also
            // leaves the last figures in place.
            nextRead = Time.unscaledTime + 0.3f;
            try
            {
                // The active target is put back so the frame's later rendering is not sent into
                // small.
                RenderTexture back = RenderTexture.active;
                RenderTexture.active = small;
                read.ReadPixels(new Rect(0f, 0f, small.width, small.height), 0, 0, false);
                RenderTexture.active = back;
                Weigh(read.GetPixels(), small.width, small.height);
            }
            catch (Exception) { }
        }

        private void Weigh(Color[] pixels, int w, int h)
        {
            if (lights == null || lights.Length != w * h)
            {
                lights = new float[w * h];
                away = new float[w * h];
            }
            double litSum = 0d, litWeight = 0d, allWeight = 0d, allSum = 0d;
            int awayCount = 0;
            float aspect = (float)w / h;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int at = x + y * w;
                    Color dot = pixels[at];
                    // Rec. 709 luma weights, with negative results held at 0.
                    float luma = Mathf.Max(0f, 0.2126f * dot.r + 0.7152f * dot.g + 0.0722f * dot.b);
                    // A NaN or infinite pixel counts as 0 in lights and is left out of away and
                    // every weighted sum.
                    if (float.IsNaN(luma) || float.IsInfinity(luma))
                    {
                        lights[at] = 0f;
                        continue;
                    }
                    // Luma is capped at 8 and raised to 2.2: 0.5 becomes about 0.218, and 8
                    // becomes about 97.
                    float light = Mathf.Pow(Mathf.Min(luma, 8f), 2.2f);
                    lights[at] = light;
                    float dx = ((x + 0.5f) / w - sunIn.x) * aspect;
                    float dy = (y + 0.5f) / h - sunIn.y;
                    // The horizontal distance is scaled by the aspect so the sun's disc is round;
                    // 0.015625 is 0.125 squared, so pixels within 0.125 view heights of the sun
                    // are left out of away.
                    if (sunIn.z <= 0f || dx * dx + dy * dy > 0.015625f) away[awayCount++] = light;
                    float u = (x + 0.5f) / w * 2f - 1f;
                    float v = (y + 0.5f) / h * 2f - 1f;
                    // Weight is 1 at the centre and falls to 0.45 on the circle touching the
                    // edges, staying 0.45 in the corners.
                    float weight = 1f - 0.55f * Mathf.Min(1f, u * u + v * v);
                    allWeight += weight;
                    // Averaging square roots and squaring the mean afterwards keeps a few very
                    // bright pixels from pulling view up as much as a plain mean would.
                    double root = Math.Sqrt(light);
                    allSum += weight * root;
                    if (light >= 2e-05f)
                    {
                        litSum += weight * root;
                        litWeight += weight;
                    }
                }
            }
            filled = allWeight > 0d ? (float)(litWeight / allWeight) : 0f;
            if (allWeight > 0d)
            {
                double mean = allSum / allWeight;
                // View keeps its last value when no pixel could be counted.
                view = (float)(mean * mean);
            }
            // Found is the same square-of-mean-root figure, taken only over the lit pixels.
            found = litWeight > 0d ? (float)(litSum / litWeight * (litSum / litWeight)) : 0f;

            Array.Sort(lights);
            middling = lights[lights.Length / 2];
            // On a 1920 by 1080 camera, small is 60 by 33, so 1980 pixels give few = max(4, 6) =
            // 6.
            int few = Mathf.Max(4, lights.Length / 300);
            double sum = 0d;
            for (int i = lights.Length - few; i < lights.Length; i++) sum += lights[i];
            top = (float)(sum / few);

            Array.Sort(away, 0, awayCount);
            sum = 0d;
            // FewAway is capped by awayCount, so with the sun filling the view topAway is 0.
            int fewAway = Mathf.Min(few, awayCount);
            for (int i = awayCount - fewAway; i < awayCount; i++) sum += away[i];
            topAway = fewAway > 0 ? (float)(sum / fewAway) : 0f;

            int glare = 0;
            // Counted down from the top of the sorted away values while they stay above 2.4.
            for (int i = awayCount - 1; i >= 0 && away[i] > 2.4f; i--) glare++;
            glaring = awayCount > 0 ? (float)glare / awayCount : 0f;
        }
    }
}
