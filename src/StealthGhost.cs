using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tides
{
    /// <summary>
    /// Destroying this component is what ends the effect: OnDestroy puts back the recorded
    /// materials and turns blinking renderers back on.
    /// </summary>
    public sealed class StealthGhost : MonoBehaviour
    {
        const float Alpha = 0.3f;

        // Os materiais originais são trocados uma vez, na entrada do furtivo, por cópias
        // translúcidas; ao sair, voltam os originais intactos (nunca é modificado o asset
        // compartilhado). A cópia herda a textura, apenas modifica o modo da superfície.
        // Cobre o URP (_Surface/_BaseColor) e o Standard (_Mode/_Color); o resto pisca.
        readonly Dictionary<Renderer, Material[]> orig = new Dictionary<Renderer, Material[]>();
        readonly List<Renderer> blink = new List<Renderer>();

        public void Bind(GameObject visual)
        {
            if (!visual) return;
            foreach (var rd in visual.GetComponentsInChildren<Renderer>())
            {
                // Renderers already bound are skipped. Calling Bind again then never records ghost
                // copies as if they were the originals.
                if (!rd || orig.ContainsKey(rd)) continue;
                // Partículas/brilho ficam vivos: só o corpo do mob fica translúcido.
                if (rd is ParticleSystemRenderer || rd is TrailRenderer || rd is LineRenderer) continue;
                var src = rd.sharedMaterials;
                var ghost = new Material[src.Length];
                bool ok = true;
                // If even one slot has no known transparent mode, the whole renderer blinks
                // instead. It is never part ghosted and part opaque.
                for (int i = 0; i < src.Length; i++) { ghost[i] = Ghost(src[i]); if (!ghost[i]) ok = false; }
                // Originals are recorded for blinking renderers too, where restoring them just
                // writes the same array back.
                orig[rd] = src;
                if (ok) rd.sharedMaterials = ghost;
                else blink.Add(rd);   // shader sem modo translúcido conhecido: pisca
            }
        }

        /// <summary>
        /// The cache is static and shared by every stealthed mob. It keeps each ghost copy for the
        /// life of the process. Null results are cached too, so unsupported shaders are not tried
        /// again.
        /// </summary>
        static readonly Dictionary<Material, Material> cache = new Dictionary<Material, Material>();

        static Material Ghost(Material src)
        {
            if (!src) return null;
            if (cache.TryGetValue(src, out var done)) return done;
            Material m = null;
            // _Surface is checked first, so a shader with both properties gets the URP path.
            if (src.HasProperty("_Surface"))        // URP Lit/Simple Lit
            {
                m = new Material(src) { name = src.name + " (invisível)" };
                m.SetFloat("_Surface", 1f);         // modo transparente
                m.SetFloat("_Blend", 0f);           // alpha
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // 3000 is the Transparent render queue, so the copy draws after opaque geometry.
                m.renderQueue = 3000;
            }
            else if (src.HasProperty("_Mode"))      // Standard(Specular): _Mode=2 é o Fade
            {
                m = new Material(src) { name = src.name + " (invisível)" };
                m.SetFloat("_Mode", 2f);            // Fade
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.renderQueue = 3000;
            }
            if (m)
                foreach (var pn in new[] { "_BaseColor", "_Color" })
                    if (m.HasProperty(pn))
                    {
                        var col = m.GetColor(pn); col.a = Alpha;
                        // Blue is raised by 15% and capped at 1. For example, 0.8 becomes 0.92.
                        col.b = Mathf.Min(1f, col.b * 1.15f);   // um sopro de azul
                        m.SetColor(pn, col);
                    }
            cache[src] = m;
            return m;
        }

        void Update()
        {
            if (blink.Count == 0) return;
            // The Alpha constant is reused as the blink period: visible for 0.12 s of every 0.3 s,
            // about 40% of the time. Changing Alpha also changes the blink rate.
            bool vis = Mathf.Repeat(Time.time, Alpha) < 0.12f;
            foreach (var rd in blink)
                if (rd) rd.enabled = vis;
        }

        void OnDestroy()
        {
            foreach (var kv in orig)
                if (kv.Key) kv.Key.sharedMaterials = kv.Value;
            foreach (var rd in blink)
                if (rd) rd.enabled = true;
        }
    }
}
