using UnityEngine;

namespace Tides
{
    // Marca de presa, para ser vista de longe:
    // - Tint por família (steppe dourado, mountain azul-claro, plateau neutro,
    //   o resto quase branco), só em modelo sem arte própria `mob_`.
    // - Luz pulsante acima do bicho; presa `hidden` brilha mais longe.
    public sealed class PreyLook : MonoBehaviour
    {
        Light glow;

        public void Init(EntityView v)
        {
            var def = v.Mob;
            if (def == null || !v.Visual) return;
            // Channels above 1 brighten the base color, so distant prey stand out. The fallback
            // 1.7 is close to white.
            Color tint = def.Family == "steppe" ? new Color(1.50f, 1.20f, 0.55f)
                       : def.Family == "mountain" ? new Color(1.05f, 1.35f, 1.70f)
                       : def.Family == "plateau" ? new Color(0.90f, 0.90f, 0.95f)
                       : new Color(1.70f, 1.70f, 1.75f);
            // Only models without their own `mob_` art are tinted.
            if (!Art.Has("mob_" + def.Model))
            {
                var pb = new MaterialPropertyBlock();
                foreach (var rd in v.Visual.GetComponentsInChildren<Renderer>(true))
                {
                    // The block is read before writing, so values already set on the renderer
                    // survive. Setting both _BaseColor and _Color covers URP and Standard shaders.
                    rd.GetPropertyBlock(pb);
                    pb.SetColor("_BaseColor", tint);
                    pb.SetColor("_Color", tint);
                    rd.SetPropertyBlock(pb);
                }
            }
            var go = new GameObject("Brilho da presa");
            go.transform.SetParent(v.transform, false);
            // The light sits at 60% of the height, never below 1 unit: a height of 3 puts it at
            // 1.8.
            go.transform.localPosition = Vector3.up * Mathf.Max(1f, v.Height * 0.6f);
            glow = go.AddComponent<Light>();
            // Each channel is capped at 1 for the light, so the fallback tint gives a white light.
            glow.color = new Color(Mathf.Min(1f, tint.r), Mathf.Min(1f, tint.g), Mathf.Min(1f, tint.b));
            glow.range = def.Prey == "hidden" ? 9f : 6f;
            glow.intensity = 1.4f;
        }

        void Update()
        {
            // Pulses between 0.8 and 1.6 with a period of about 2.6 s.
            if (glow) glow.intensity = 1.2f + 0.4f * Mathf.Sin(Time.time * 2.4f);
        }
    }
}
