// Stand-in for the Unity engine (UnityEngine): Light, RenderSettings, QualitySettings and the UnityEngine.Rendering settings and enums, as plain holders of the values set; only the members the client calls.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Light, fog, ambient, quality and pipeline settings are only stored and read back, and
    /// nothing is lit or rendered.
    /// </summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public int cullingMask { get; set; } = -1;
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static partial class QualitySettings
    {
        static int level = 5;

        /// <summary>
        /// The six names are fixed here, while Unity takes them from the project; the level starts
        /// at 5 and is clamped into this range, so 9 gives 5.
        /// </summary>
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);
        public static float lodBias { get; set; } = 2f;
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// Always Linear here, whereas Unity reports the project's colour space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        static RenderPipelineAsset project;

        /// <summary>The quality level's pipeline when one is set, else the project's (URP, as the game ships).</summary>
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (QualitySettings.renderPipeline) return QualitySettings.renderPipeline;
                if (!project) project = new Universal.UniversalRenderPipelineAsset { name = "UniversalRP" };
                return project;
            }
        }
    }

    /// <summary>Only the ambient (constant) term is kept.</summary>
    public partial struct SphericalHarmonicsL2
    {
        Color ambient;

        public void AddAmbientLight(Color color) => ambient += color;
    }
}
