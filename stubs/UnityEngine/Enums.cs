// Plain stand-in for the Unity enums the plug-in names (UnityEngine and UnityEngine.Rendering), with
// Unity's numeric values; members are those the plug-in uses plus the defaults the stand-in needs.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Unity's None (0) is absent here, so a HideFlags value of 0 prints as "0" rather than
        /// "None".
        /// </summary>
        DontUnloadUnusedAsset = 32,
    }

    /// <summary>Unity's three modes; there is no ForceVertexLit.</summary>
    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2,
    }

    public enum LightShadows
    {
        /// <summary>
        /// Unity's Hard (1) has no member here; a value of 1 cast to LightShadows is still held but
        /// prints as "1".
        /// </summary>
        None = 0,
        Soft = 2,
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum MeshTopology
    {
        Triangles = 0,
    }

    public enum MotionVectorGenerationMode
    {
        Object = 1,
        ForceNoMotion = 2,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        Forward = 1,
    }

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        LinuxPlayer = 13,
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        DXT1 = 10,
        DXT5 = 12,
        RGBAHalf = 17,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Custom = 4,
    }

    public enum BuiltinRenderTextureType
    {
        None = 0,
        CameraTarget = 2,
    }

    public enum CameraEvent
    {
        BeforeImageEffectsOpaque = 12,
        AfterForwardAlpha = 17,
        BeforeImageEffects = 18,
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        OpenGLCore = 17,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    public enum ReflectionProbeMode
    {
        Baked = 0,
        Custom = 2,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum TextureDimension
    {
        Tex2D = 2,
        Cube = 4,
    }
}
