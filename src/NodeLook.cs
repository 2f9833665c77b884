using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>Model for what a gathering node IS, read from the RESOURCE TEXT: iron/stone ->
    ///   ore, wood/log -> tree, berry/fruit -> bush with berries... Looks are only used for VISUAL
    ///   PLACEHOLDERS of nodes; the art bank overrides this with real assets.</summary>
    public static class NodeLook
    {
        public sealed class Look
        {
            public string Kind, Label;
            public string[] Tokens = System.Array.Empty<string>(); // matched anywhere in the resource text
            /// <summary>
            /// Whole exists because "ore" as a substring would also hit words like "forest" or
            /// "core"; with it set, ore, rock and stone match only the exact text.
            /// </summary>
            public bool Whole;                                      // ...or as the whole text ("ore")
            public string[] Groups = System.Array.Empty<string>(); // asset groups, first available wins
            public bool First;                                       // take Groups[0] instead of a per-node pick
            public Color Color;
            public float Height = 1.4f, Radius = 0.8f, Scale = 1.3f, PerTier = 0.15f;
        }

        /// <summary>
        /// Order matters because the first look with a matching token wins, so "fungal log" becomes
        /// a mushroom, not wood.
        /// </summary>
        static readonly Look[] looks =
        {
            new Look { Kind = "mushroom", Label = "Cogumelos", Tokens = new[] { "mushroom", "fung", "cogumelo" }, Color = new Color(0.80f, 0.30f, 0.25f), Height = 0.9f, Radius = 0.6f, Scale = 1f },
            new Look { Kind = "berry", Label = "Frutas Silvestres", Tokens = new[] { "berr", "fruit", "fruta" }, Groups = new[] { "bush" }, Color = new Color(0.78f, 0.12f, 0.30f), Height = 1.2f, Radius = 0.7f, Scale = 1.5f },
            new Look { Kind = "cane", Label = "Cana-de-Açúcar", Tokens = new[] { "cane", "sugar" }, Groups = new[] { "fiber", "grass" }, First = true, Color = new Color(0.62f, 0.72f, 0.30f), Height = 2.2f, Radius = 0.6f, Scale = 1.5f },
            new Look { Kind = "fish", Label = "Peixe", Tokens = new[] { "fish", "peixe" }, Groups = new[] { "crate" }, Color = new Color(0.62f, 0.72f, 0.80f), Height = 1.1f, Radius = 0.7f, Scale = 1.1f, PerTier = 0f },
            new Look { Kind = "wood", Label = "Madeira", Tokens = new[] { "wood", "tree", "log" }, Groups = new[] { "*tree", "forest_tree" }, Color = new Color(0.36f, 0.25f, 0.15f), Height = 3.2f, Radius = 0.45f, Scale = 0.9f, PerTier = 0.12f },
            new Look { Kind = "ore", Label = "Minério", Tokens = new[] { "ore", "rock", "stone" }, Whole = true, Groups = new[] { "rock", "bigrock" }, Color = new Color(0.45f, 0.45f, 0.5f), Height = 1.4f, Radius = 0.8f, Scale = 1.5f, PerTier = 0.25f }
        };

        /// <summary>
        /// Returned for any text no look matches, such as "iron" or empty text.
        /// </summary>
        static readonly Look generic = new Look { Kind = "fiber", Label = "Fibra", Groups = new[] { "fiber", "bush", "flower", "grass" }, Color = new Color(0.35f, 0.6f, 0.3f) };

        // Resources the art bank knows BY NAME; any other resource uses its look's kind.
        static readonly string[] artRes = { "ore", "wood", "fiber", "berry", "mushroom", "cane", "herb", "fish" };

        /// <summary>Breaks the id the codec puts at the end ("wood_t3" -> tier 3). No id = common.</summary>
        public static string Parse(string key, out int tier)
        {
            tier = 1;
            key ??= "";
            // Requiring u > 0 leaves a key that starts with "_t" unsplit. A non-numeric suffix
            // ("wood_tx") also keeps the whole key and tier 1.
            int u = key.LastIndexOf("_t", System.StringComparison.Ordinal);
            if (u > 0 && int.TryParse(key.Substring(u + 2), out int t))
            {
                // Out-of-range tiers are clamped: "wood_t9" gives "wood" with tier 6, and
                // "wood_t0" gives tier 1.
                tier = Mathf.Clamp(t, 1, 6);
                key = key.Substring(0, u);
            }
            // Only a null or empty input reaches the default, because a split always leaves at
            // least one character (u > 0).
            return key == "" ? "wood" : key;
        }

        /// <summary>Art bank key "gather_(resource)_t(1..6)".</summary>
        public static string ArtKey(string res, int tier)
        {
            string r = (res ?? "").ToLowerInvariant();
            // Names the bank knows pass through, so "herb" stays by name. Others take their look's
            // kind: ArtKey("Sugarcane", 9) gives "gather_cane_t6", and "iron" gives
            // "gather_fiber_t1".
            if (System.Array.IndexOf(artRes, r) < 0) r = For(r).Kind;   // unknown node -> look's node
            return "gather_" + r + "_t" + Mathf.Clamp(tier, 1, 6);
        }

        public static Look For(string res)
        {
            res = (res ?? "").ToLowerInvariant();
            foreach (var k in looks)
                foreach (var tk in k.Tokens)
                    if (k.Whole ? res == tk : res.Contains(tk)) return k;
            return generic;
        }

        /// <summary>Generic gathering node placeholder (fallback if the art isn't there yet): an ornament
        ///   from the right group, scaled by tier; procedural figure if even Art fails.
        ///   Deterministic from the id, so it doesn't shuffle between refreshes.</summary>
        public static GameObject Spawn(Transform parent, string res, int tier, int id, string biome)
        {
            var k = For(res);
            // For any id, including negatives, r is non-negative and below 100000, which keeps r *
            // 37 within int range (at most 3,699,963). The same id always gives the same rotation
            // and pick.
            int r = Mathf.Abs(id % 100000);
            var holder = new GameObject("Coleta " + k.Kind).transform; holder.SetParent(parent, false);

            // 0) THE ART BANK FIRST: sculpted assets. If the key is missing it falls through.
            var a = Art.Spawn(ArtKey(res, tier), holder.position, Quaternion.Euler(0f, r * 37 % 360, 0f), holder);
            // A bank hit returns at once, so the berry and fish markers below are added only to
            // fallbacks.
            if (a) return holder.gameObject;

            // 1) A real ornament from the look's groups, picked per node.
            GameObject orn = null;
            foreach (var g in k.Groups)
            {
                // "*tree": the tree family of the node's biome.
                var pool = Art.Group(g == "*tree"
                    ? (biome == "beach" || biome == "island") ? "beach_tree"
                        : biome == "swamp" ? "swamp_tree"
                        : (biome == "ash" || biome == "warfield") ? "ash_tree"
                        : "forest_tree"
                    : g);
                // Empty groups are skipped. If every group is empty or fails to spawn, orn stays
                // null and the procedural figure is built.
                if (pool.Count == 0) continue;
                // First pins the pool's first entry; otherwise r spreads nodes across the pool.
                orn = Art.Spawn(pool[k.First ? 0 : r % pool.Count], holder.position,
                    Quaternion.Euler(0f, r * 37 % 360, 0f), holder);
                if (orn) break;
            }
            // This multiplies the prefab's own scale. Ore at tier 3 gets 1.5 + 3 * 0.25 = 2.25;
            // fish has PerTier 0, so every tier stays at 1.1.
            if (orn) orn.transform.localScale *= k.Scale + Mathf.Clamp(tier, 1, 6) * k.PerTier;
            else
            {
                // 2) Procedural figure when no ornament could be spawned.
                switch (k.Kind)
                {
                    case "mushroom":
                        // One full-size mushroom sits at the centre and two at 0.6 size on a 0.5
                        // radius ring; only the first passes true as the last argument.
                        for (int i = 0; i < 3; i++)
                        {
                            // Adding r turns the ring per node, and steps of 2.1 rad keep the two
                            // outer caps apart.
                            float th = i * 2.1f + r, rr = i == 0 ? 1f : 0.6f;
                            Vector3 o = i == 0 ? Vector3.zero : new Vector3(Mathf.Sin(th) * 0.5f, 0f, Mathf.Cos(th) * 0.5f);
                            Mats.Prim(PrimitiveType.Cylinder, holder, o + Vector3.up * 0.3f * rr, new Vector3(0.18f, 0.3f, 0.18f) * rr, Mats.Lit(new Color(0.9f, 0.86f, 0.74f)), i == 0);
                            Mats.Prim(PrimitiveType.Sphere, holder, o + Vector3.up * 0.62f * rr, new Vector3(0.7f, 0.35f, 0.7f) * rr, Mats.Lit(k.Color));
                        }
                        break;
                    case "cane":
                        for (int i = 0; i < 5; i++)
                        {
                            // Five stalks stand 1.3 rad apart on a 0.3 radius ring; centred at 1.1
                            // with scale 1.1, each cylinder rests on the ground.
                            float th = i * 1.3f + r;
                            Mats.Prim(PrimitiveType.Cylinder, holder,
                                new Vector3(Mathf.Sin(th) * 0.3f, 1.1f, Mathf.Cos(th) * 0.3f), new Vector3(0.09f, 1.1f, 0.09f),
                                Mats.Lit(k.Color), i == 0);
                        }
                        break;
                    case "fish":
                        Mats.Prim(PrimitiveType.Cube, holder, Vector3.up * 0.4f, new Vector3(1f, 0.8f, 1f), Mats.Lit(new Color(0.45f, 0.32f, 0.2f)), true);
                        break;
                    case "wood":
                        Mats.Prim(PrimitiveType.Cylinder, holder, Vector3.up * 1.2f, new Vector3(0.5f, 1.2f, 0.5f), Mats.Lit(k.Color), true);
                        Mats.Prim(PrimitiveType.Sphere, holder, Vector3.up * 2.9f, Vector3.one * 2.2f, Mats.Lit(new Color(0.2f, 0.42f, 0.18f)));
                        break;
                    case "ore":
                        Mats.Prim(PrimitiveType.Sphere, holder, Vector3.up * 0.5f, new Vector3(1.5f, 1.1f, 1.3f), Mats.Lit(k.Color), true);
                        break;
                    default:
                        Mats.Prim(PrimitiveType.Sphere, holder, Vector3.up * 0.55f, new Vector3(1.3f, 1.1f, 1.3f), Mats.Lit(new Color(0.24f, 0.46f, 0.2f)), true);
                        break;
                }
            }

            // Visual signs on top of whatever was placed:
            if (k.Kind == "berry") for (int i = 0; i < 7; i++)
            {
                // Seven berries sit around a 0.55 ring, and i % 4 stacks them on four heights from
                // 0.55 to 0.91.
                float th = i * 0.9f + r;
                Mats.Prim(PrimitiveType.Sphere, holder,
                    new Vector3(Mathf.Sin(th) * 0.55f, 0.55f + 0.12f * (i % 4), Mathf.Cos(th) * 0.55f), Vector3.one * 0.16f,
                    Mats.Glow(k.Color, 1.2f));
            }
            else if (k.Kind == "fish") for (int i = 0; i < 3; i++)
            {
                var f = Mats.Prim(PrimitiveType.Sphere, holder, new Vector3(-0.25f + 0.25f * i, 0.95f, 0.1f * (i % 2)), new Vector3(0.16f, 0.1f, 0.5f), Mats.Lit(k.Color));
                // The three fish lie side by side, yawed -20, 0 and 20 degrees.
                f.transform.localRotation = Quaternion.Euler(0f, 20 * i - 20, 0f);
            }

            return holder.gameObject;
        }
    }
}
