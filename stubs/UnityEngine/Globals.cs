// Plain stand-in for Unity's engine-wide settings and clocks: Time, Application, SystemInfo,
// QualitySettings, RenderSettings and Screen. Values Unity only reports are settable here where a
// test needs to choose them (marked stand-in only).
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Clocks; Player.Frame advances them by Player.Step each frame.</summary>
    public static class Time
    {
        static float levelStart;

        public static int frameCount { get; private set; }

        /// <summary>Game time of this frame.</summary>
        public static float time { get; private set; }

        public static float deltaTime { get { return Player.Step; } }

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get { return Player.Step; } }

        /// <summary>Real seconds since the start; here it runs with the frames.</summary>
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>Game time since the last Player.UnloadScene (a scene load).</summary>
        public static float timeSinceLevelLoad { get { return time - levelStart; } }

        internal static void Advance(float step)
        {
            frameCount++;
            time += step;
            unscaledTime += step;
            realtimeSinceStartup += step;
        }

        internal static void LevelLoaded() { levelStart = time; }

        internal static void Reset()
        {
            frameCount = 0;
            time = unscaledTime = realtimeSinceStartup = levelStart = 0f;
        }
    }

    /// <summary>The running player.</summary>
    public static class Application
    {
        /// <summary>The platform (settable, stand-in only; the Windows player unless set).</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;

        internal static void Reset()
        {
            platform = RuntimePlatform.WindowsPlayer;
        }
    }

    /// <summary>What the machine supports (settable, stand-in only).</summary>
    public static class SystemInfo
    {
        static bool? reversedZ;

        /// <summary>Direct3D 11 unless set.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;

        public static bool supportsAsyncGPUReadback { get; set; } = true;

        /// <summary>True on Direct3D (not on OpenGL) unless set.</summary>
        public static bool usesReversedZBuffer
        {
            get { return reversedZ ?? graphicsDeviceType != GraphicsDeviceType.OpenGLCore; }
            set { reversedZ = value; }
        }

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }

        internal static void Reset()
        {
            graphicsDeviceType = GraphicsDeviceType.Direct3D11;
            supportsAsyncGPUReadback = true;
            reversedZ = null;
        }
    }

    /// <summary>Quality settings, at Unity's "Ultra" defaults.</summary>
    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 2f;

        public static int pixelLightCount { get; set; } = 4;

        public static int shadowCascades { get; set; } = 4;

        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);

        public static float shadowDistance { get; set; } = 150f;

        internal static void Reset()
        {
            lodBias = 2f;
            pixelLightCount = 4;
            shadowCascades = 4;
            shadowCascade4Split = new Vector3(0.067f, 0.2f, 0.467f);
            shadowDistance = 150f;
        }
    }

    /// <summary>The scene's lighting settings.</summary>
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;

        public static SphericalHarmonicsL2 ambientProbe { get; set; }

        internal static void Reset()
        {
            ambientMode = AmbientMode.Skybox;
            ambientProbe = default(SphericalHarmonicsL2);
        }
    }

    /// <summary>The window's size in pixels (1920 by 1080 unless set).</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
        }
    }
}
