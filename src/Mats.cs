/*
 * Hands out materials cached by template name, an extra key and the colour, so equal requests
 * share one Material instance. Make copies the template found under Resources "Mats/<template>"
 * or, failing that, builds one on the URP Lit shader. Glow and Additive then set extra properties
 * on that shared instance, so every holder of it sees the change. Prim builds a parented primitive
 * that uses one of these materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Cached materials, copied from templates under Resources/Mats with a URP Lit fallback.
    /// </summary>
    public static class Mats
    {
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        static Material Make(string template, Color c, string key)
        {
            // The key joins the template, the extra key and the RGBA hex, e.g. Glow at power 1.4
            // in opaque red gives "Glow1.4FF0000FF".
            key = template + key + ColorUtility.ToHtmlStringRGBA(c);
            // The Unity truth test rejects a cached material that has been destroyed, so a fresh
            // one is built and replaces the stale entry.
            if (cache.TryGetValue(key, out var m) && m) return m;
            var src = Resources.Load<Material>("Mats/" + template);
            m = src ? new Material(src) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.color = c;
            cache[key] = m;
            return m;
        }

        public static Material Lit(Color c) => Make("Lit", c, "");
        public static Material Glow(Color c, float power = 2f)
        {
            var m = Make("Glow", c, power.ToString("0.0"));
            m.SetColor("_EmissionColor", c * power);
            return m;
        }
        public static Material Transparent(Color c) => Make("Transparent", c, "");
        public static Material Unlit(Color c) => Make("Unlit", c, "");

        /// <summary>Additive material with the colour doubled.</summary>
        public static Material Additive(Color c)
        {
            var m = Make("Additive", c, "");
            // Make sets the plain colour only when it creates the material, so this overwrite is
            // applied on every call.
            m.color = new Color(c.r * 2f, c.g * 2f, c.b * 2f, Mathf.Clamp01(c.a * 2f));
            return m;
        }

        public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, bool collider = false, bool castShadow = true)
        {
            var go = GameObject.CreatePrimitive(type);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            if (!castShadow) go.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The collider is removed unless asked for; Object.Destroy takes effect at the end of
            // the frame.
            if (!collider) Object.Destroy(go.GetComponent<Collider>());
            return go;
        }
    }
}
