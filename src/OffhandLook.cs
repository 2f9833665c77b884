/*
 * Builds and sizes the mesh an offhand item shows in the hand. SizeOf gives each offhand family a
 * target length, and Spawn loads the item's own model or falls back to a coloured primitive. It
 * then strips colliders and scales the model so its longest side matches that length in world
 * units. Finally it centres the bounds on the parent, turns shields so their thin side faces
 * forward, and moves the whole hierarchy to the requested layer.
 */
using UnityEngine;

namespace Tides
{
    /// <summary>The offhand's in-hand props: the item's own art when there is one for its family and
    /// tier, otherwise a primitive stand-in, scaled to the hand and centred on the grip.</summary>
    public static class OffhandLook
    {
        /// <summary>In-hand size of an offhand family.</summary>
        public static float SizeOf(string type)
        {
            switch (type)
            {
                case "shield": return 0.62f;
                case "torch":  return 0.5f;
                case "tome":   return 0.30f;
                case "dagger": return 0.36f;
                // Any family not listed here, orb included, gets 0.17.
                default:       return 0.17f;
            }
        }

        /// <summary>The offhand item's in-hand mesh, or null when the item is not an offhand or there is no parent.</summary>
        public static GameObject Spawn(ItemDef d, Transform parent, float size, int layer)
        {
            if (d == null || d.Kind != "offhand" || !parent) return null;

            GameObject body = null;
            // Tier is clamped into 1..4 for the asset name, so a tier-6 shield looks up
            // oh_shield_4 and tier 0 uses tier 1.
            var pre = "oh_" + d.Family + "_" + Mathf.Clamp(d.Tier, 1, 4);
            body = Art.Spawn(pre, Vector3.zero, Quaternion.identity, parent, false);
            if (!body)
            {
                switch (d.Family)
                {
                    case "orb":    body = Mats.Prim(PrimitiveType.Sphere, parent, Vector3.zero, Vector3.one, Mats.Glow(new Color(0.35f, 1f, 0.55f), 1.6f), false); break;
                    case "shield": body = Mats.Prim(PrimitiveType.Cylinder, parent, Vector3.zero, new Vector3(0.75f, 1f, 0.08f), Mats.Lit(new Color(0.45f, 0.36f, 0.26f)), false); break;
                    case "torch":  body = Mats.Prim(PrimitiveType.Cylinder, parent, Vector3.zero, new Vector3(0.08f, 1f, 0.08f), Mats.Lit(new Color(0.42f, 0.30f, 0.18f)), false); break;
                    case "tome":   body = Mats.Prim(PrimitiveType.Cylinder, parent, Vector3.zero, new Vector3(0.75f, 1f, 0.22f), Mats.Lit(new Color(0.34f, 0.22f, 0.48f)), false); break;
                    default:       body = Mats.Prim(PrimitiveType.Cylinder, parent, Vector3.zero, new Vector3(0.10f, 1f, 0.03f), Mats.Lit(new Color(0.72f, 0.74f, 0.78f)), false); break;
                }
            }
            if (!body) return null;

            body.name = "Mão secundária";
            // Resetting the placement first means the bounds, the shield rotation and the centring
            // offset below all start from an identity transform.
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // Colliders are destroyed on every child, inactive ones included, so the prop carries
            // none.
            foreach (var col in body.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);

            Fx.Axes(body, out _, out _, out var box);
            var dims = box.size;
            var longest = Mathf.Max(dims.x, Mathf.Max(dims.y, dims.z));
            // A near-zero bounds size falls back to 1, so the division below stays finite.
            if (longest < 1e-4f) longest = 1f;
            var pScale = Mathf.Max(1e-4f, Mathf.Abs(parent.lossyScale.x));
            // Dividing by the parent's x scale turns size into a local factor: size 0.62, longest
            // side 2 and parent scale 0.5 give 0.62, and the longest side ends up 2 × 0.62 × 0.5 =
            // 0.62 in world units.
            var target = size / longest / pScale;
            // A shield turns its thinnest dimension to face forward.
            if (d.Family == "shield")
            {
                // Ties go to x first, then to y.
                var thin = dims.x <= dims.y && dims.x <= dims.z ? Vector3.right
                    : dims.y <= dims.z ? Vector3.up : Vector3.forward;
                body.transform.localRotation = Fx.Align(thin, Mathf.Abs(thin.y) > 0.5f ? Vector3.forward : Vector3.up,
                    Vector3.forward, Vector3.up);
            }
            body.transform.localScale *= target;
            // Rotating and scaling the bounds centre, then negating it, puts that centre on the
            // parent's origin at the grip.
            body.transform.localPosition = -(body.transform.localRotation * box.center) * target;

            // The layer is set on every transform, inactive children included.
            foreach (var t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            return body;
        }
    }
}
