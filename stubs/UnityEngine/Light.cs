// Plain stand-in for Unity's Light and ReflectionProbe: settings held as plain values, with
// Unity's defaults for a newly added component; nothing is lit.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A light's settings (a new Light is a white point light of intensity 1 and range 10).</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public LightShadows shadows { get; set; } = LightShadows.None;

        public float shadowStrength { get; set; } = 1f;

        public int cullingMask { get; set; } = -1;

        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    /// <summary>A reflection probe's settings.</summary>
    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;

        public bool hdr { get; set; } = true;

        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);

        public int importance { get; set; } = 1;

        public bool boxProjection { get; set; }

        public Texture customBakedTexture { get; set; }
    }
}
