using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Tides
{
    /// <summary>Acesso e ajuste do URP em tempo de execução.</summary>
    public static class Gfx
    {
        static UniversalRenderPipelineAsset asset;
        static bool cloned;

        public static UniversalRenderPipelineAsset Asset
        {
            get
            {
                // Unity's null check also catches a destroyed asset, which is then fetched again.
                if (asset) return asset;
                asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                // The clone is made at most once per session, so later fetches return the pipeline
                // as found.
                if (asset && Application.isEditor && !cloned)
                {
                    // o editor trabalha numa CÓPIA: o asset do projeto fica intocado
                    cloned = true;
                    asset = UnityEngine.Object.Instantiate(asset);
                    asset.name += " (execução)";
                    // Installing the clone as the quality pipeline makes later reads and the
                    // renderer use it instead of the project asset.
                    QualitySettings.renderPipeline = asset;
                }
                return asset;
            }
        }

        /// <summary>Detecta o perfil (celular/desktop) e aplica os padrões.</summary>
        public static void Defaults()
        {
            // The "-mobilegfx" command-line flag forces the mobile profile on desktop builds.
            bool mobile = Application.isMobilePlatform
                || Array.IndexOf(Environment.GetCommandLineArgs(), "-mobilegfx") >= 0;
            // This is set before the URP check, so the property setters apply mobile limits even
            // when the pipeline is not URP.
            MobileProfile = mobile;

            // no celular o perfil inteiro passa a ser "Medium".
            // Faz ANTES de ler o Asset — trocar a qualidade pode recriar o
            // pipeline e deixar a referência cacheada de antes obsoleta.
            if (mobile)
            {
                int medium = Array.IndexOf(QualitySettings.names, "Medium");
                if (medium >= 0 && QualitySettings.GetQualityLevel() != medium)
                    QualitySettings.SetQualityLevel(medium, true);
                // With vSync off, Application.targetFrameRate governs the frame rate.
                QualitySettings.vSyncCount = 0;
            }

            var a = Asset;
            if (!a)
            {
                Debug.LogWarning("[Gfx] o pipeline ativo não é URP: ajustes gráficos ignorados");
                return;
            }
            if (mobile) Mobile(a);
            else
            {
                // no desktop o hardware aguenta — e sombra nítida é o ponto
                a.mainLightShadowmapResolution = 4096;
                a.shadowCascadeCount = 4;
                a.shadowDistance = 130f;
                a.msaaSampleCount = 4;
                a.maxAdditionalLightsCount = 6;
            }
        }

        static void Mobile(UniversalRenderPipelineAsset a)
        {
            a.mainLightShadowmapResolution = 1024;
            a.shadowCascadeCount = 1;
            a.shadowDistance = 35f;
            a.msaaSampleCount = 1;
            a.maxAdditionalLightsCount = 2;
            // render menor desafoga a fragment stage
            a.renderScale = 0.8f;
            Debug.Log($"[Gfx] perfil do celular: {Describe()} escala={a.renderScale:0.00} qualidade={QualitySettings.names[QualitySettings.GetQualityLevel()]}");
        }

        /// <summary>
        /// The setter caps repeat the Mobile() values: at most 35 m of shadow, one cascade, two
        /// extra lights and no MSAA.
        /// </summary>
        public static float ShadowDistance
        {
            get => Asset ? Asset.shadowDistance : 0f;
            set { if (Asset) Asset.shadowDistance = MobileProfile ? Mathf.Min(value, 35f) : value; }
        }
        public static int Cascades
        {
            get => Asset ? Asset.shadowCascadeCount : 1;
            set { if (Asset) Asset.shadowCascadeCount = Mathf.Clamp(value, 1, MobileProfile ? 1 : 4); }
        }
        public static int MaxLights
        {
            get => Asset ? Asset.maxAdditionalLightsCount : 0;
            set { if (Asset) Asset.maxAdditionalLightsCount = MobileProfile ? Mathf.Min(value, 2) : value; }
        }
        public static int Msaa
        {
            get => Asset ? Asset.msaaSampleCount : 1;
            // On desktop, values below 1 become 1.
            set { if (Asset) Asset.msaaSampleCount = MobileProfile ? 1 : Mathf.Max(1, value); }
        }

        public static bool MobileProfile;

        /// <summary>Fator de intensidade das luzes pontuais sob URP: range²/29, limitado a [0.05, 60].</summary>
        public static float PointLightFactor(float range)
            => Mathf.Clamp(range * range / 29f, 0.05f, 60f);

        public static string Describe()
        {
            var a = Asset;
            if (!a) return "pipeline=Built-in";
            return $"{(UrpLights.Enabled ? "luzes=compensadas" : "luzes=cruas")} pipeline=URP srpBatcher={a.useSRPBatcher} msaa={a.msaaSampleCount} sombra={a.shadowDistance:0}m/{a.shadowCascadeCount}casc/{a.mainLightShadowmapResolution} hdr={a.supportsHDR}";
        }
    }

    /// <summary>
    /// Ajusta a intensidade das luzes não direcionais dos assets
    /// enquanto o URP está ativo.
    /// </summary>
    public sealed class UrpLights : MonoBehaviour
    {
        /// <summary>Liga/desliga a correção em tempo de execução.</summary>
        public static bool Enabled
            = System.Environment.GetEnvironmentVariable("TIDES_LIGHTFIX") != "0";

        readonly System.Collections.Generic.Dictionary<int, float> written = new System.Collections.Generic.Dictionary<int, float>();
        readonly System.Collections.Generic.HashSet<int> once = new System.Collections.Generic.HashSet<int>(); // já com LightFade, por ID
        int sweep;

        void LateUpdate()
        {
            if (!Enabled || !Gfx.Asset) return;
            // All active lights are scanned on every frame.
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
            {
                var l = lights[i];
                // Directional lights keep their own intensity.
                if (l.type == LightType.Directional) continue;
                var id = l.GetInstanceID();
                // luz com LightFade recebe o fator uma única vez
                if (once.Contains(id)) continue;
                // An intensity that still matches the last write is skipped, so the factor is not
                // stacked each frame. Any other value is treated as a new base and scaled again.
                if (written.TryGetValue(id, out float prev) && Mathf.Approximately(l.intensity, prev)) continue;
                // With intensity 2 and range 10, the result is 2 × 100/29 ≈ 6.9. At range 1, the
                // clamp raises the factor to 0.05.
                var f = l.intensity * Gfx.PointLightFactor(l.range);
                l.intensity = f;
                written[id] = f;
                // Only lights carrying a component whose type name contains "LightFade" are
                // frozen, and only after their first scaling.
                foreach (var b in l.GetComponents<MonoBehaviour>())
                    if (b && b.GetType().Name.Contains("LightFade")) { once.Add(id); break; }
            }
            // After 600 frames, the purge runs on the first frame with more than 2000 tracked IDs,
            // and then the count starts over.
            if (++sweep >= 600 && written.Count > 2000)
            {
                sweep = 0;
                var vivos = new System.Collections.Generic.HashSet<int>();
                // Inactive lights are included, so a disabled light keeps its records.
                foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None)) vivos.Add(l.GetInstanceID());
                var mortos = new System.Collections.Generic.List<int>();
                foreach (var k in written.Keys) if (!vivos.Contains(k)) mortos.Add(k);
                foreach (var k in mortos) { written.Remove(k); once.Remove(k); }
            }
        }
    }
}
