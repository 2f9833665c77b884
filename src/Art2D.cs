using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public static class Art2D
    {
        /// <summary>
        /// Texture per requested name; a name that failed to load is stored as null, so it is not
        /// loaded again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Border styles keyed by texture name plus border width, reused across Panel calls.
        /// </summary>
        static readonly Dictionary<string, GUIStyle> nine = new Dictionary<string, GUIStyle>();
        /// <summary>
        /// Item or dish id to texture name, filled by Map and also read by BuffIcon for food buffs.
        /// </summary>
        static readonly Dictionary<string, string> itemIcon = new Dictionary<string, string>();
        /// <summary>
        /// Set once Map has run, so the table is built a single time.
        /// </summary>
        static bool mapped;
        // Nomes de textura usados por nome em mais de um painel.
        public const string HudPanelSoft = "hud_panel_soft", HudSlot = "hud_slot";
        public const string IcRoleDps = "ic_role_dps", IcRoleTank = "ic_role_tank", IcRoleHeal = "ic_role_heal";

        /// <summary>
        /// Maps each id to a numbered cell of the sheet, counting from 1 in argument order; a null
        /// id leaves its cell unused but keeps the numbering, e.g. Sheet("mounts_b", "mount_bear",
        /// "mount_feed", "war_token") gives mounts_b_1 to mounts_b_3.
        /// </summary>
        static string[] Sheet(string sheet, params string[] ids)
        {
            for (int i = 0; i < ids.Length; i++) if (ids[i] != null) itemIcon[ids[i]] = sheet + "_" + (i + 1);
            return ids;
        }
        static void Map()
        {
            // The flag is set before filling, so Map is a no-op on every later call.
            if (mapped) return; mapped = true;
            // item id -> icon cell of a shared sheet
            Sheet("mounts_a", "mount_mule", "mount_horse", "mount_warhorse", "mount_stag");
            Sheet("mounts_b", "mount_bear", "mount_feed", "war_token");
            Sheet("farm_seeds_a", "seed_carrot", "seed_wheat", "seed_pumpkin", "seed_herb");
            Sheet("farm_seeds_b", "seed_saffron", "chick", "calf", "fish");
            Sheet("farm_crops", "carrot", "wheat", "pumpkin", "herb");
            Sheet("farm_goods", "egg", "milk", "meat", "saffron");
            Sheet("forage", "sugarcane", "saltfish", "berries", "mushroom");
            itemIcon["bloodstone"]     = "map_icons_a_3";
            for (int t = 1; t <= 4; t++)
                itemIcon["dmap_t" + t] = Tex("dmap_" + t) ? "dmap_" + t : "map_icons_c_4";
            // The 3, 7 and 30 day premium items share one icon.
            foreach (int d in new[] { 3, 7, 30 }) itemIcon["premium_" + d] = "map_icons_b_1";
            // 96 cooked dishes: 3 cuisines x 4 dishes x 8 tiers, one icon per cuisine and dish
            string[] common = { "soup", "pie", "bread", "porridge" }, pirate = { "stew", "saltmeat", "grog", "feast" },
                     elf = {    "omelet", "tea", "leafbread", "salad" };
            // Every tier of a dish shares one icon: tier 5 with i = 1 maps "food_pie_t5" to
            // "food_common_2", "food_saltmeat_t5" to "food_pirate_2" and "food_tea_t5" to
            // "food_elf_2".
            for (int tier = 1; tier <= 8; tier++)
                for (int i = 0; i < 4; i++)
                {
                    itemIcon["food_" + common[i] + "_t" + tier] = "food_common_"         + (i + 1);
                    itemIcon["food_" + pirate[i]  + "_t" + tier] = "food_pirate_"        + (i + 1);
                    itemIcon["food_" + elf[i]     + "_t" + tier] = "food_elf_"           + (i + 1);
                }
        }

        public static Texture2D Tex(string name)
        {
            // Null or empty names return null without touching the cache.
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D t;
            if (cache.TryGetValue(name, out t)) return t;
            t = Resources.Load<Texture2D>("UI/" + name);
            cache[name] = t;
            return t;
        }

        // --- primitives -------------------------------------------------

        public static bool Draw(Rect r, string name, Color? tint = null)
        {
            // Returns false when the art is missing so the caller can draw something else; a tint
            // keeps its colour but its alpha is multiplied by the current GUI alpha, so fades
            // still apply.
            Texture2D t = Tex(name);
            if (!t) return false;
            Color c = GUI.color;
            if (tint.HasValue) GUI.color = new Color(tint.Value.r, tint.Value.g, tint.Value.b, tint.Value.a * c.a);
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true);
            GUI.color = c;
            return true;
        }

        /// <summary>
        /// Same as Draw, but ScaleToFit keeps the texture's aspect and leaves empty bands inside r
        /// instead of stretching.
        /// </summary>
        public static bool DrawFit(Rect r, string name, Color? tint = null)
        {
            Texture2D t = Tex(name);
            if (!t) return false;
            Color c = GUI.color;
            if (tint.HasValue) GUI.color = new Color(tint.Value.r, tint.Value.g, tint.Value.b, tint.Value.a * c.a);
            GUI.DrawTexture(r, t, ScaleMode.ScaleToFit, true);
            GUI.color = c;
            return true;
        }

        // Aspect-true cover: scales uniformly so the texture fills the whole
        // screen and the overflow is cropped. Returns false when the image is
        // missing, so the caller keeps its own painted backdrop.
        public static bool Cover(string name, Color? tint = null)
        {
            Texture2D t = Tex(name);
            if (!t) return false;
            float sw = Ui.W, sh = Ui.H;
            // The larger of the two ratios wins so both axes are covered: a 1024x1024 image on a
            // 1920x1080 screen gives s = 1.875, a 1920x1920 draw at y = -420, cropping 420 pixels
            // top and bottom.
            float s = Mathf.Max(sw / t.width, sh / t.height);
            float w = t.width * s, h = t.height * s;
            Color c = GUI.color;
            // Here the tint replaces GUI.color outright rather than being multiplied by its alpha.
            if (tint.HasValue) GUI.color = tint.Value;
            GUI.DrawTexture(new Rect((sw - w) / 2f, (sh - h) / 2f, w, h),
                t, ScaleMode.StretchToFill, true);
            GUI.color = c;
            return true;
        }

        /// Bordered panel drawn through a GUIStyle so the border keeps its
        /// size at any rect size; falls back to a painted plate when the
        /// texture is missing.
        public static void Panel(Rect r, string name = "hud_panel", int border = 20, Color? tint = null)
        {
            // Draws only during Repaint; layout and input events leave without work.
            if (Event.current.type != EventType.Repaint) return;
            // one cached style per texture and border width
            string key = name + border;
            GUIStyle st;
            // A cached style whose background is missing is rebuilt; Tex returns the cached null,
            // so the fallback plate below is used.
            if (!nine.TryGetValue(key, out st) || !st.normal.background)
            {
                Texture2D t = Tex(name);
                st = new GUIStyle { border = new RectOffset(border, border, border, border) };
                st.normal.background = t;
                nine[key] = st;
            }
            // Missing art gives a filled rect with a 1 pixel frame in the Ui palette.
            if (!st.normal.background) { Ui.Fill(r, Ui.Ink); Ui.Frame(r, Ui.Line, 1f); return; }
            Color c = GUI.color;
            if (tint.HasValue) GUI.color = new Color(tint.Value.r, tint.Value.g, tint.Value.b, tint.Value.a * c.a);
            // Drawing through the style keeps the border band at fixed size while the middle
            // stretches.
            st.Draw(r, false, false, false, false);
            GUI.color = c;
        }

        /// Progress bar: fill art clipped by texture coords so it is not
        /// stretched; a flat color stands in when the fill art is missing.
        public static void Bar(Rect r, float pct, string fill, string text = null, Color? tint = null,
                               GUIStyle style = null)
        {
            // The slot border is capped at 10 and at just under half the bar height: a 16 pixel
            // bar gets 7, a 30 pixel bar 10.
            Panel(r, "hud_slot", Mathf.Min(10, (int)(r.height / 2f) - 1));
            pct = Mathf.Clamp01(pct);
            // The fill sits 3 pixels inside the slot frame on every side.
            Rect inner = new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6);
            Texture2D fx = Tex(fill);
            // Fractions at or below 0.001 draw no fill, only the frame and text.
            if (pct > 0.001f)
            {
                Color ac = GUI.color;
                if (tint.HasValue)
                    GUI.color = new Color(tint.Value.r, tint.Value.g, tint.Value.b, tint.Value.a * ac.a);
                // Texture coords cut the art instead of squeezing it: at pct 0.4 the left 40% of
                // the texture fills the left 40% of the inner rect.
                if (fx)
                    GUI.DrawTextureWithTexCoords(new Rect(inner.x, inner.y, inner.width * pct, inner.height),
                        fx, new Rect(0, 0, pct, 1f), true);
                else { GUI.color = ac; Ui.Fill(new Rect(inner.x, inner.y, inner.width * pct, inner.height), tint ?? Ui.Red); }
                // Restores the colour saved before tinting, on both branches.
                GUI.color = ac;
            }
            // The label spans the whole bar, centred unless a style is given.
            if (text != null) Ui.Shadow(r, text, style ?? Ui.Center);
        }

        // --- item icons -------------------------------------------------

        public static string ItemIcon(ItemDef d)
        {
            if (d == null) return null;
            Map();
            // Pattern names only go up to tier 4, so higher tiers reuse tier 4 art except for
            // materials below.
            int tier = Mathf.Clamp(d.Tier, 1, 4);
            string mapped;
            // An id in the map wins over every other source.
            if (itemIcon.TryGetValue(d.Id, out mapped)) return mapped;     // per-id map first,
            if (Tex(d.Id)) return d.Id;                   // then a texture named after the item
            // RiftArt and SaqueArt are asked in that order; the first non-null name is returned.
            string ri = RiftArt.Icon(d);
            if (ri != null) return ri;
            string sq = SaqueArt.Icon(d, tier);
            if (sq != null) return sq;
            switch (d.Kind)
            {
                case "weapon":
                    string w = "w_" + d.Family + "_" + tier;
                    // The alias name is returned without checking that its texture loads.
                    return Tex(w) ? w : "w_" + WeaponAlias.Fam(d.Family) + "_" + tier;
                case "armor":
                    // Boots use the feet label, giving names like "a_<family>_feet_2".
                    return "a_" + d.Family + "_" + (d.Slot == "boots" ? "feet" : d.Slot) + "_" + tier;
                case "potion": return "potion_" + tier;
                case "bag":    return "bag_" + tier;
                case "tome":
                    string tm = "tome_t" + tier;                          // tier icon, map icon fallback
                    // Falls back from the tome texture to the map texture of the same clamped
                    // tier, then to the shared map cell.
                    return Tex(tm) ? tm : (Tex("dmap_" + tier) ? "dmap_" + tier : "map_icons_c_4");
                case "mat":
                    if (!string.IsNullOrEmpty(d.Family))
                    {
                        // Tiers above 4 try their own art capped at 6 (tier 9 tries "<family>_6");
                        // when that is missing the clamped tier 4 name is used.
                        if (d.Tier > 4) { string g = d.Family + "_" + Mathf.Min(d.Tier, 6); if (Tex(g)) return g; }
                        return d.Family + "_" + tier;
                    }
                    return null;
                case "cape":
                    string cp = "cape_" + d.Family + "_" + tier;
                    // Capes and offhands give null rather than a guessed name when their art is
                    // missing.
                    return Tex(cp) ? cp : null;
                case "offhand":
                    string oh = "oh_" + d.Family + "_" + tier;
                    return Tex(oh) ? oh : null;
            }
            return null;
        }
        public static string SkillIcon(string family, int index)
        {
            // index is zero-based: index 0 asks for "sk_<family>_1", and a missing texture goes
            // through WeaponAlias.Sk with the same numbered key.
            string s = "sk_" + family + "_" + (index + 1);
            return Tex(s) ? s : "sk_" + WeaponAlias.Sk(family + "_" + (index + 1));
        }

        // --- status icons -----------------------------------------------

        // Buffs that have their own icon texture.
        static readonly Dictionary<string, string> BuffOwn = BuildBuffOwn();
        /// <summary>
        /// Ids to dedicated fx textures; a later A call for the same id would overwrite an earlier
        /// one.
        /// </summary>
        static Dictionary<string, string> BuildBuffOwn()
        {
            var d = new Dictionary<string, string>();
            void A(string file, params string[] ids) { foreach (string i in ids) d[i] = file; }
            A("fx_absorb",         "shield10", "shield15", "shield20", "shield25",
                                   "ar_purify", "art_aegis", "guardian");
            A("fx_atkspeed",       "quick", "quick15", "quick20", "ar_frenzy", "adrenaline");
            A("fx_sprint",         "rush", "rush2", "ar_sprint", "whirl", "bloodrush");
            A("fx_unstoppable",    "unstoppable", "ironwill");
            A("fx_reflect",        "deflect", "fortress");
            A("fx_flameshield",    "flameshield");
            A("fx_wall",           "wall", "ar_bulwark", "steel");
            A("fx_parry",          "parry");
            A("fx_blessing",       "ev_blessing");
            A("fx_silence_guard",  "silence_guard");
            A("fx_enrage",         "enrage");
            A("fx_rebirth",        "art_rebirth");
            A("fx_wound",          "wound", "wound_light", "rend");
            A("fx_weaken",         "weaken", "weakened");
            A("fx_mark",           "mark", "duelmark");
            A("fx_silence",        "silence");
            A("fx_poison",         "poison");
            A("fx_net",            "net");
            A("fx_stonegrip",      "stonegrip");
            A("fx_pulled",         "pulled");
            A("fx_timebomb",       "combust", "sticky", "deathcurse");
            A("fx_pos_b_3",        "bloodlust");
            A("fx_camo",           "camo");
            // These ids point at shared glyph names, so they still resolve when only the shared
            // sheets are present.
            A("fx_neg_a_1",        "mstun");
            A("fx_neg_a_2",        "mslow");
            A("fx_silence",        "msilence");
            A("fx_wall",           "mbanner");
            return d;
        }

        /// Buff icons: food buffs use their dish icon, a buff with its own
        /// texture uses it, known ids map to a shared glyph, and anything
        /// else is picked from the buff's effects.
        public static string BuffIcon(string id, BuffDef b)
        {
            string own;
            // Food buffs reuse the dish icons from the item map, e.g. "food_pie_t3" shows
            // "food_common_2"; an unmapped food id gets the generic glyph.
            if (id.StartsWith("food_"))
            {
                Map();
                string baked;
                return itemIcon.TryGetValue(id, out baked) ? baked : "fx_pos_c_4";
            }
            // A dedicated texture is used only if it loads; otherwise the id falls through to the
            // shared glyphs below.
            if (BuffOwn.TryGetValue(id, out own) && Tex(own)) return own;
            switch (id)
            {
                case "stun": case "stun05": case "stun1":  return "fx_neg_a_1";
                case "hamstring":                          return "fx_neg_a_2";
                case "rooted": case "entangle":            return "fx_neg_a_3";
                case "frozen": case "frozen_deep": case "frostbite_stun":
                case "snowfreeze":                          return "fx_neg_a_4";
                case "burn": case "burn_deep":             return "fx_neg_b_1";
                case "bleed": case "bleed_deep":           return "fx_neg_b_2";
                case "decay":                              return "fx_neg_b_3";
                case "curse":                              return "fx_neg_b_4";
                case "miasma":                             return "fx_neg_c_1";
                case "smoke":                              return "fx_neg_c_2";
                case "chill": case "chill_deep":
                case "frostbite": case "frostsurge":       return "fx_neg_c_3";
                case "eagle": case "elixir":               return "fx_pos_a_1";
                case "bulwark": case "ironhide": case "icearmor": case "barkskin":
                                                            return "fx_pos_a_2";
                case "roll": case "dodge":                 return "fx_pos_a_3";
                case "haste":                              return "fx_pos_a_4";
                case "sap":                                return "fx_pos_b_1";
                case "frenzy":                             return "fx_pos_b_2";
                case "stun_guard":                         return Tex("fx_stun_guard") ? "fx_stun_guard" : "fx_pos_a_2";
                case "volley":                             return Tex("fx_volley") ? "fx_volley" : "fx_neg_a_2";
                // "weakened" is also in BuffOwn, so this case is reached only when fx_weaken fails
                // to load.
                case "weakened":                           return Tex("ic_bleeding") ? "ic_bleeding" : "fx_neg_b_2";
                case "war_victory":                        return "fx_pos_c_1";
                case "mount_gallop":                       return "fx_pos_c_2";
                case "mount_fed":                          return "fx_pos_c_3";
            }
            // Ids with no definition get the generic positive glyph.
            if (b == null) return "fx_pos_c_4";
            // The first matching effect in this order wins: a buff with SpeedMul 0.8 and DmgMul
            // 1.2 shows the slow glyph.
            if (b.Stun)            return "fx_neg_a_1";
            if (b.SpeedMul < 1f)   return "fx_neg_a_2";
            if (b.TakenMul > 1f)   return "fx_neg_b_4";
            if (b.TakenMul < 1f)   return "fx_pos_a_2";
            if (b.DmgMul > 1f)     return "fx_pos_a_1";
            if (b.SpeedMul > 1f)   return "fx_pos_a_4";
            if (b.RegenPct > 0f)   return "fx_pos_b_1";
            return "fx_pos_c_4";
        }

        /// <summary>
        /// Faction 2 is elves and 1 pirates; any other value, 0 or negative included, maps to the
        /// neutral emblem.
        /// </summary>
        public static string Emblem(int faction) =>
            faction == 2 ? "emblem_elves" :
            faction == 1 ? "emblem_pirates" : "emblem_neutral";

        /// Empty-slot watermark for the equipment window: "boots" uses the
        /// feet label, cape and offhand share the generic empty label.
        public static string EquipSlot(string slot) =>
            slot == "boots" ? "slot_equip_feet" :
            slot == "cape" || slot == "offhand" ? "slot_empty" : "slot_equip_" + slot;

        // --- serif: the first installed serif system font ----------------

        static Font serif;
        /// <summary>
        /// Lazily returns the first listed serif that the OS reports installed, at size 32; null
        /// when none is found, and the search is not repeated.
        /// </summary>
        public static Font Serif
        {
            get
            {
                if (!serifTried) { serifTried = true;
                    // A set makes each membership test a lookup instead of a scan of the font
                    // list.
                    var os = new HashSet<string>(Font.GetOSInstalledFontNames());
                    foreach (string f in new[] { "Palatino Linotype", "Book Antiqua", "Georgia",
                                                 "Cambria", "Constantia", "Times New Roman" })
                        if (os.Contains(f)) { serif = Font.CreateDynamicFontFromOSFont(f, 32); break; }
                }
                return serif;
            }
        }
        /// <summary>
        /// Set on the first get, so a failed search also stays cached.
        /// </summary>
        static bool serifTried;
    }
}
