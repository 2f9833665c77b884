// Stand-in for the Unity engine (UnityEngine): Camera (settings held, real projection math for the screen/viewport conversions, Render fills its target with the background colour) and URP's camera data; only the members the client calls.
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a camera's settings as plain properties and does real perspective or orthographic math
    /// to convert between world, viewport and screen points, using the pixel rectangle that rect
    /// cuts from the target texture or the screen. Each attached camera joins one static list,
    /// which the main lookup scans in attach order, and Render draws nothing. URP's per-camera data
    /// is a component added on first request, and the pipeline asset only holds its values.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        static readonly List<Camera> all = new();
        float? fixedAspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        internal override void OnAttached() { base.OnAttached(); all.Add(this); }
        internal override void OnDetached() { base.OnDetached(); all.Remove(this); }
        internal override void OnCloned() { base.OnCloned(); layerCullDistances = (float[])layerCullDistances.Clone(); }

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            // Unity gives null when no enabled camera carries the MainCamera tag, but here the
            // getter falls back to the first enabled camera in the list, so a null check on main
            // finds a camera whenever any camera is enabled.
            get
            {
                Camera any = null;
                foreach (var c in all)
                {
                    if (!c || !c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    any ??= c;
                }
                return any;
            }
        }

        /// <summary>Set by hand it stays; otherwise the width over the height of what the camera draws into.</summary>
        public float aspect
        {
            get { if (fixedAspect.HasValue) return fixedAspect.Value; var p = PixelRect(); return p.height > 0 ? p.width / p.height : 1f; }
            set => fixedAspect = value;
        }

        // The part of the target (its render texture, else the screen) that rect covers, in pixels.
        Rect PixelRect()
        {
            float tw = targetTexture != null ? targetTexture.width : Screen.width;
            float th = targetTexture != null ? targetTexture.height : Screen.height;
            var r = rect;
            float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y), x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
            return new Rect(x0 * tw, y0 * th, (x1 - x0) * tw, (y1 - y0) * th);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var tr = transform;
            var local = Quaternion.Inverse(tr.rotation) * (position - tr.position);
            float a = aspect;
            if (orthographic)
                return new Vector3(0.5f + local.x / (orthographicSize * a) * 0.5f, 0.5f + local.y / orthographicSize * 0.5f, local.z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + local.x / (local.z * t * a) * 0.5f, 0.5f + local.y / (local.z * t) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var p = PixelRect();
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            var tr = transform;
            float a = aspect, n = nearClipPlane;
            float sx = position.x * 2f - 1f, sy = position.y * 2f - 1f;
            if (orthographic)
            {
                var o = new Vector3(sx * orthographicSize * a, sy * orthographicSize, n);
                return new Ray(tr.position + tr.rotation * o, tr.rotation * Vector3.forward);
            }
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var d = new Vector3(sx * t * a, sy * t, 1f);
            return new Ray(tr.position + tr.rotation * (d * n), tr.rotation * d);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            var p = PixelRect();
            return ViewportPointToRay(new Vector3(p.width > 0 ? (position.x - p.x) / p.width : 0f, p.height > 0 ? (position.y - p.y) / p.height : 0f, position.z));
        }

        /// <summary>Nothing is drawn: the target texture comes out filled with the background colour.</summary>
        public void Render() { targetTexture?.Fill(backgroundColor); }

        /// <summary>Takes the other camera's settings, and its place in the world, as Unity does.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; fixedAspect = other.fixedAspect;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            depth = other.depth; rect = other.rect; targetTexture = other.targetTexture;
            layerCullDistances = (float[])other.layerCullDistances.Clone(); layerCullSpherical = other.layerCullSpherical;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int shadowCascadeCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 50f;
        public int msaaSampleCount { get; set; } = 1;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float renderScale { get; set; } = 1f;
        public bool useSRPBatcher { get; set; } = true;
        public bool supportsHDR { get; set; } = true;
    }
}
