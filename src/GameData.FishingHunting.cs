/*
 * Defines the fishing and hunting content, the mastery and specialization id helpers, the tomes,
 * the faction forts and a few lookup queries, all in the shared static GameData tables.
 * BuildPesca, BuildProgress and BuildReputacao carry GameBuild orders 30, 20 and 85. Each one
 * clears or overwrites the entries it owns before writing them again. Specialization ids come from
 * item and recipe data: LineOf strips the tier suffix, SpecCombatId and SpecCraftId add a prefix,
 * and SpecSiblings, SpecOthers and SpecPower combine the levels. BuildProgress builds the spec
 * lists from whatever Items and Recipes hold when it runs, so entries added later are not listed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public static partial class GameData
    {
        // ============ PESCA E CAÇADA ============
        [GameBuild(Order = 30)] private static void BuildPesca()
        {
            // SystemOn checks these names, and an empty requirement always passes.
            Systems.Add("fish");
            Systems.Add("track");

            // Varas de pesca T1–T4
            for (int t = 1; t <= 4; t++)
                Add(new ItemDef { Id = "rod_t" + t, Name = "Vara de Pesca " + TierAdj[t], Kind = "rod", Family = "rod", Tier = t, Stack = false,
                    Value = 12 * Rules.RefinedValue[t], Weight = 1.5f,
                    Desc = "Basta ter no inventário: mire a água e aperte F para lançar a linha."
                         + (Rules.RodWait[t] < 1f ? " Espera " + Pct(1f - Rules.RodWait[t]) + " menor." : "")
                         + (Rules.RodRare[t] > 1f ? " +" + Pct(Rules.RodRare[t] - 1f) + " de chance de peixe raro." : "")
                         + " Perde durabilidade a cada peixe." });

            // Insumos e iscas
            Add(new ItemDef { Id = "worm", Name = "Minhoca", Kind = "mat", Tier = 1, Value = 4, Weight = 0.02f, Desc = "Sai da terra nas colheitas da fazenda e nos canaviais, arbustos e cogumelos. Vira isca na Cozinha." });
            Add(new ItemDef { Id = "seaweed", Name = "Alga", Kind = "mat", Tier = 1, Value = 6, Weight = 0.1f, Desc = "Vem na linha no mar e no pântano. Entra na Isca Fina." });
            Add(new ItemDef { Id = "old_boot", Name = "Bota Velha", Kind = "mat", Tier = 1, Value = 2, Weight = 0.5f, Desc = "Alguém perdeu isto na água. Vale 1 de prata no Mercado." });
            Add(new ItemDef { Id = "bait_common", Name = "Isca Simples", Kind = "bait", Tier = 1, Value = 1, Weight = 0.02f,
                Desc = "O peixe morde " + Pct(1f - Rules.BaitCommonWait) + " mais rápido. Gasta 1 por lançamento." });
            Add(new ItemDef { Id = "bait_special", Name = "Isca Fina", Kind = "bait", Tier = 2, Value = 3, Weight = 0.02f,
                Desc = "O peixe morde " + Pct(1f - Rules.BaitSpecialWait) + " mais rápido e a chance de peixe raro sobe " + Pct(Rules.BaitSpecialRare - 1f) + ". Gasta 1 por lançamento." });

            // Peixes: comuns viram filés, raros entram nos pratos especiais
            foreach (var f in Fish)
                Add(new ItemDef { Id = f.Id, Name = f.Name, Kind = "fish", Family = f.Rare ? "rare" : "common", Tier = f.Tier,
                    Value = f.Rare ? 400 : 8 * Rules.FishFillets[f.Tier],
                    Weight = f.Rare ? 1f : 0.4f,
                    Desc = f.Rare
                        ? "Peixe RARO (" + f.Where.ToLowerInvariant() + "). Ingrediente de um prato especial da Cozinha; vale muito no Mercado."
                        : "Peixe T" + f.Tier + " (" + f.Where + "). Pique na Cozinha: rende " + Rules.FishFillets[f.Tier] + (Rules.FishFillets[f.Tier] == 1 ? " Filé de Peixe." : " Filés de Peixe.") });

            // An existing "fish" item becomes the fillet. The fillet recipes below output "fish",
            // so the whole fish get their own ids from the Fish table. If no such item exists, the
            // rename is skipped without any error.
            if (Items.TryGetValue("fish", out ItemDef fillet))
            {
                fillet.Name = "Filé de Peixe";
                fillet.Desc = "Peixe picado na Cozinha. Ingrediente do Banquete do Capitão e dos pratos de peixe raro.";
            }
            // Only the vendor price entry keyed by the fillet id is removed. The rare and common
            // fish items keep whatever entries they have.
            VendorPrices.Remove("fish");

            // Pratos de peixe raro: buff de 30 min
            foreach (var dish in FishDishes)
            {
                // The buff shares its id with the dish item, and the item's Buff field points back
                // to it. Dur is in seconds, so 1800 matches the "30 min" text. Item2 is the name
                // and Item4 is the effect text shown in both.
                var buff = new BuffDef { Id = dish.Item1, Name = dish.Item2 + " (" + dish.Item4 + ")", Dur = 1800f };
                // Item5 fills in the buff's effect fields before it is stored, so every dish's
                // effect comes from its own tuple.
                dish.Item5(buff);
                // Indexer assignment replaces any buff with the same id, so a repeated build does
                // not fail on duplicates.
                Buffs[buff.Id] = buff;
                Add(new ItemDef { Id = dish.Item1, Name = dish.Item2, Kind = "food", Family = "fishdish", Tier = 4, Buff = dish.Item1, Value = 500, Weight = 0.3f,
                    Desc = dish.Item4 + " por 30 min. Só uma comida ativa por vez. Feito com peixe raro." });
            }

            // Receitas de pesca
            for (int t = 1; t <= 4; t++)
                R("serraria", "rod_t" + t, 1, Rules.CraftFee(12 * Rules.RefinedValue[t], t), new object[] { "plank_t" + t, 8, "cloth_t" + t, 4 });
            R("cozinha", "bait_common", 5, 0, new object[] { "worm", 1 });
            R("cozinha", "bait_special", 5, 0, new object[] { "worm", 2, "seaweed", 1 });
            foreach (var f in Fish)
            {
                // Rare fish get no fillet recipe, because they are used whole in the dish recipes.
                if (f.Rare) continue;
                // One common fish gives FishFillets[tier] fillets. If FishFillets[2] were 3,
                // "fillet_<id>" would turn one T2 fish into 3 "fish". The common fish value above,
                // 8 × fillets, would then be 24.
                var rec = new RecipeDef { Id = "fillet_" + f.Id, Station = "cozinha", Out = "fish", Count = Rules.FishFillets[f.Tier] };
                rec.In.Add(new Ingredient(f.Id, 1));
                Recipes[rec.Id] = rec;
            }
            // Here "fish" is the fillet item renamed above, and Item3 is the dish's rare fish id.
            foreach (var dish in FishDishes)
                R("cozinha", dish.Item1, 1, 0, new object[] { dish.Item3, 1, "fish", 6, "saffron", 2 });

            // Kits de rastreio T2–T4 e mapas de troféu
            for (int t = 2; t <= 4; t++)
            {
                // Math.Max(1, …) keeps a zero TrackKitUses from dividing by zero, and the division
                // is done in integers. For t = 2, the 100·t term adds 200 before the division, so
                // with 4 uses it adds 50 to each kit. The minutes text truncates, so a TrailSec of
                // 150 shows "2 min".
                Add(new ItemDef { Id = "track_kit_t" + t, Name = "Kit de Rastreio " + TierAdj[t], Kind = "trackkit", Family = "track", Tier = t,
                    Value = (6 * Rules.RefinedValue[t] + 100 * t) / Math.Max(1, Rules.TrackKitUses), Weight = 0.5f,
                    Desc = "Use num mapa aberto T" + t + " ou maior: revela uma trilha de " + Rules.TrailSteps + " pegadas que leva a uma Fera Rara T" + t
                         + " (" + (int)(Rules.TrailSec / 60f) + " min). Para 1 ou 2 caçadores. Maestria de Rastreio " + Rules.TrackMastery(t) + "." });
                R("curtume", "track_kit_t" + t, Rules.TrackKitUses, 100 * t, new object[] { "leather_t" + t, 4, "bar_t" + t, 2 });
                // Trophy maps are built as RecipeDef objects directly. Five hunt trophies plus
                // four leather of the same tier give one "dmap_t<tier>".
                var map = new RecipeDef { Id = "trophy_map_t" + t, Station = "curtume", Out = "dmap_t" + t, Count = 1 };
                map.In.Add(new Ingredient("hunt_trophy", 5));
                map.In.Add(new Ingredient("leather_t" + t, 4));
                Recipes[map.Id] = map;
            }

            // Kit de caçada (só T4)
            {
                // The braces limit the scope of t, so the hunt kit exists only for tier 4. Its
                // value is 16·RefinedValue[4] + 2·EssenceValue[4] + 4000.
                int t = 4;
                Add(new ItemDef { Id = "hunt_kit_t" + t, Name = "Kit de Caçada " + TierAdj[t], Kind = "trackkit", Family = "hunt", Tier = t,
                    Value = 16 * Rules.RefinedValue[t] + 2 * Rules.EssenceValue[4] + 1000 * t, Weight = 1f,
                    Desc = "Para um grupo de " + Rules.HuntParty + " ou mais. Use num mapa aberto T" + t + ": revela uma trilha de " + Rules.HuntSteps
                         + " pegadas até um Chefe Oculto T" + t + " (" + (int)(Rules.HuntSec / 60f) + " min). Maestria de Rastreio " + Rules.TrackMastery(t) + "." });
                R("curtume", "hunt_kit_t" + t, 1, 1000 * t, new object[] { "leather_t" + t, 10, "bar_t" + t, 6, "essence_t4", 2 });
            }

            // The description's counts, one per Rare Beast and three per Hidden Boss, are the same
            // numbers given with "hunt_trophy" in the prey chains below.
            Add(new ItemDef { Id = "hunt_trophy", Name = "Troféu de Caça", Kind = "mat", Tier = 3, Value = 150, Weight = 0.3f,
                Desc = "Prova de uma caçada: toda Fera Rara deixa um, o Chefe Oculto deixa três. No Curtume, 5 troféus e couro viram um Mapa de Masmorra." });

            // Famílias de presa: material raro e elixir
            foreach (var p in PreyFamilies)
            {
                // Each prey family adds a rare material, an elixir buff with its item, and an
                // alchemy recipe that turns that material plus herbs into the elixir.
                Add(new ItemDef { Id = p.Mat, Name = p.MatName, Kind = "mat", Tier = 3, Value = 300, Weight = 0.3f,
                    Desc = "Material raro das presas da família " + p.Name + " (" + p.RareName + " e " + p.HiddenName + "). Na Alquimia vira o " + p.ElixirName + "." });
                // 1200 s matches the "20 min" in the elixir description. The buff and the item
                // share the id p.Elixir.
                var elixir = new BuffDef { Id = p.Elixir, Name = p.ElixirName + " (" + p.ElixirText + ")", Dur = 1200f };
                p.ElixirSet(elixir);
                Buffs[elixir.Id] = elixir;
                Add(new ItemDef { Id = p.Elixir, Name = p.ElixirName, Kind = "food", Family = "elixir", Tier = 3, Buff = p.Elixir, Value = 400, Weight = 0.2f,
                    Desc = p.ElixirText + " por 20 min. Ocupa o lugar da comida (um ativo por vez)." });
                R("alquimia", p.Elixir, 1, 0, new object[] { p.Mat, 1, "herb", 6 });
            }

            // Presas: Fera Rara T2–T4 e Chefe Oculto T4
            foreach (var p in PreyFamilies)
            {
                // Rare beasts exist for tiers 2 to 4 of every family, and PreyId with false
                // separates their ids from the hidden boss.
                for (int t = 2; t <= 4; t++)
                    L(L(L(M(PreyId(p, t, false), p.RareName, p.RareModel, t, 0, x =>
                    {
                        x.Prey = "rare";
                        x.Family = p.Id;
                        x.Track = p.RareTrack;
                        x.Role = "prey";
                        x.Fallback = p.RareFallback;
                        x.Scale = p.RareScale;
                        x.Speed = p.RareSpeed;
                        x.Aggro = 14f;
                        // Hp and Dmg are scaled from the values x already holds and then
                        // truncated. A base Hp of 101 with a PreyHp of 0.7 becomes 70.
                        x.Hp = (int)(x.Hp * Rules.PreyHp);
                        x.Dmg = (int)(x.Dmg * Rules.PreyDmg);
                        // Xp triples and both silver bounds grow fourfold, so the min ≤ max order
                        // is kept.
                        x.Xp *= 3;
                        x.SilverMin *= 4;
                        x.SilverMax *= 4;
                        x.LeapCd = 13f;
                        x.SprintCd = 7f;
                    }), "hide_t" + t, 1f, 8, 12), "meat", 1f, 6, 6), "hunt_trophy", 1f, 1, 1);

                // The hidden boss exists only at tier 4.
                int ht = 4;
                // This chain has one more link than the rare beast's, carrying p.Mat. That is the
                // family material the elixir recipe above needs.
                L(L(L(L(M(PreyId(p, ht, true), p.HiddenName, p.HiddenModel, ht, 2, x =>
                {
                    x.Prey = "hidden";
                    x.Family = p.Id;
                    x.Track = p.HiddenTrack;
                    x.Role = "prey";
                    x.Fallback = p.HiddenFallback;
                    // ChestTier 0 is set explicitly for the boss.
                    x.ChestTier = 0;
                    x.SlamCd = 11f;
                    x.LeapCd = 7f;
                    x.BarrageCd = 9f;
                    x.PullCd = 14f;
                    x.ShoutCd = 18f;
                }), "hide_t" + ht, 1f, 20, 30), "meat", 1f, 12, 12), "hunt_trophy", 1f, 3, 3), p.Mat, 1f, 1, 1);
            }

            // Montaria de carga
            Add(new ItemDef { Id = "mount_ox", Name = "Boi de Carga", Kind = "mount", Slot = "mount", Tier = 3, Stack = false, Value = 6000,
                MountSpeed = 1.15f, Carry = 500f, MountHp = 900, Model = "ox", MountKind = "cargo", MountUp = 2f, Weight = 0f,
                Desc = "Montaria de carga: +15% velocidade, +500 kg. Não galopa e leva 2 s para subir." });
            R("estabulo", "mount_ox", 1, 2000, new object[] { "leather_t3", 20, "plank_t3", 12, "wheat", 30 });

            // Águas e cardumes das zonas
            if (Zones.TryGetValue("costa", out ZoneDef costa))
            {
                // The lists are emptied before they are refilled, so rerunning the build replaces
                // the coast's water and schools instead of doubling them. Zones that are not found
                // are skipped.
                costa.Water.Clear();
                costa.Schools.Clear();
                SeaRing(costa, "sea", 1, 2, 60f);
                School(costa, "sea", 1, 90f, -288f);
                School(costa, "sea", 1, -281f, -10f);
                School(costa, "sea", 2, 281f, 100f);
            }
            if (Zones.TryGetValue("charco", out ZoneDef charco))
            {
                charco.Water.Clear();
                charco.Schools.Clear();
                SeaRing(charco, "swamp", 3, 3, 0f);
                School(charco, "swamp", 3, 293f, 90f);
                School(charco, "swamp", 3, 80f, 288f);
                School(charco, "swamp", 3, -80f, -288f);
            }
            if (Zones.TryGetValue("bosque", out ZoneDef bosque))
            {
                bosque.Water.Clear();
                bosque.Schools.Clear();
                // The forest lake is a single circle centred at (LakeX, -10) with radius LakeR.
                // The three schools sit at fixed points near it.
                bosque.Water.Add(new WaterArea { Kind = "lake", Tier = 2, Circle = true, X = LakeX, Z = -10f, R = LakeR });
                School(bosque, "lake", 1, LakeX, -1f);
                School(bosque, "lake", 1, 22f, -14.5f);
                School(bosque, "lake", 2, 38f, -14.5f);
            }
        }

        // ============ MAESTRIAS E ESPECIALIZAÇÕES ============
        public static bool IsMasteryId(string id)
        {
            // A mastery id is either a weapon family key or a member of OtherMasteryIds. Null
            // gives false.
            return id != null && (Weapons.ContainsKey(id) || Array.IndexOf(OtherMasteryIds, id) >= 0);
        }
        /// <summary>
        /// specIds is filled by BuildProgress. Until then this returns false for every id.
        /// </summary>
        public static bool IsSpecId(string id) { return id != null && specIds.Contains(id); }

        // Linha de um id com sufixo de tier ("_t<n>"); sem sufixo, devolve o próprio id.
        public static string LineOf(string itemId)
        {
            // Examples: "rod_t3" gives "rod", and "track_kit_t2" gives "track_kit". "hunt_trophy"
            // stays unchanged because "rophy" is not all digits. "_t5" stays unchanged because the
            // match is at index 0, and "cape_t" stays unchanged because nothing follows.
            if (string.IsNullOrEmpty(itemId)) return itemId;
            // LastIndexOf strips only the final suffix, so "a_t2_t4" gives "a_t2".
            int i = itemId.LastIndexOf("_t", StringComparison.Ordinal);
            if (i <= 0 || i + 2 >= itemId.Length) return itemId;
            for (int j = i + 2; j < itemId.Length; j++) if (itemId[j] < '0' || itemId[j] > '9') return itemId;
            return itemId.Substring(0, i);
        }
        public static string SpecCombatId(ItemDef d)
        {
            // Only weapons, armor and offhands have combat lines. Every other kind, and null, has
            // none.
            if (d == null || (d.Kind != "weapon" && d.Kind != "armor" && d.Kind != "offhand")) return null;
            return "s_" + LineOf(d.Id);
        }
        public static string SpecCraftId(RecipeDef r)
        {
            if (r == null) return null;
            ItemDef d = Item(r.Out);
            if (d == null) return null;
            // Refining recipes are grouped by output family, for example "r_plank". This check
            // comes before the kind switch, so it also decides for refined outputs of those kinds.
            if (Rules.IsRefine(r)) return "r_" + d.Family;
            switch (d.Kind)
            {
                // Equipment is tracked per line regardless of tier. Food, which includes the fish
                // dishes and elixirs, potions and mounts each share one id.
                case "weapon": case "armor": case "cape": case "bag": case "offhand":   return "c_" + LineOf(d.Id);
                case "food":   return "c_food";
                case "potion": return "c_potion";
                case "mount":  return "c_mount";
            }
            return null;
        }
        public static string TreeRoot(string family)    // sobe o vínculo .Req até a raiz da linhagem
        {
            // The loop follows Req up to eight steps. It stops at a missing family, an empty Req
            // or a self-reference. With a→b and b→c, where c has no Req, the root is c. An unknown
            // family is returned unchanged.
            int guard = 0;
            while (guard++ < 8 && family != null && Weapons.TryGetValue(family, out WeaponFamily f) && !string.IsNullOrEmpty(f.Req) && f.Req != f.Id) family = f.Req;
            return family;
        }
        public static string[] SpecSiblings(string specId)   // cache por id: a lista de um id nunca é mutada depois de gravada
        {
            // noIds is one shared array returned for null.
            if (specId == null) return noIds;
            // Cached arrays are handed out directly, so callers must not modify them.
            // BuildProgress clears this cache.
            if (specSiblings.TryGetValue(specId, out string[] cached)) return cached;
            var lst = new List<string>();
            // Linha de ARMA: vizinhos = todas as linhas da MESMA árvore (mesma raiz de .Req)
            if (specId.StartsWith("s_w_", StringComparison.Ordinal))
            {
                // Substring(4) drops "s_w_". Every other weapon family with the same TreeRoot
                // becomes a sibling, and the family itself is excluded.
                string myFam = specId.Substring(4);
                string root = TreeRoot(myFam);
                foreach (var w in Weapons.Values)
                    if (w.Id != myFam && TreeRoot(w.Id) == root) lst.Add("s_w_" + w.Id);
            }
            // Linha de ARMADURA: vizinhos = mesmo tipo, outros slots
            else if (specId.StartsWith("s_a_", StringComparison.Ordinal))
            {
                // Armor ids have the form s_a_<type>_<slot>. The siblings are the other slots of
                // the matching type, so "s_a_plate_head" lists every plate slot except head.
                foreach (var at in ArmorTypes) if (specId.StartsWith("s_a_" + at + "_", StringComparison.Ordinal))
                {
                    foreach (var slot in ArmorSlots) { string n = "s_a_" + at + "_" + slot; if (n != specId) lst.Add(n); }
                }
            }
            // Linha de ARTEFATO
            SpecArtSiblings(specId, lst);
            return specSiblings[specId] = lst.ToArray();
        }
        public static int SpecLv(List<MasteryEntry> spec, string id)
        {
            // Only the first entry with a matching id counts. A missing id, a null list or a null
            // id gives 0.
            if (spec != null && id != null) foreach (var e in spec) if (e.Id == id) return e.Lv;
            return 0;
        }
        public static int SpecOthers(List<MasteryEntry> spec, string specId)                 // soma das OUTRAS linhas da mesma hierarquia (capadas)
        {
            if (spec == null || spec.Count == 0) return 0;
            string[] sib = SpecSiblings(specId);
            int others = 0;
            // Each sibling level is capped at SpecCap, and artifact lines are weighted by
            // ArtifactCross before the truncation to int. With a cap of 100, a level of 120 adds
            // 100, or 50 if the factor is 0.5. Entries that are not siblings add nothing.
            foreach (var e in spec)
                if (Array.IndexOf(sib, e.Id) >= 0)
                    others += (int)(Math.Min(e.Lv, Rules.SpecCap) * (IsArtSpec(e.Id) ? Rules.ArtifactCross : 1f));
            return others;
        }
        public static float SpecPower(List<MasteryEntry> spec, ItemDef d)   // linha específica usada (arma/armadura/escudo) + cruzado das demais linhas da família
        {
            if (spec == null || spec.Count == 0) return 0f;
            string specId = SpecCombatId(d);
            if (specId == null) return 0f;
            // Power is SpecPower × the capped level of the item's own line, plus SpecCross × the
            // summed sibling levels. With SpecPower 0.2, an own level of 50, SpecCross 0.05 and
            // others at 200, the result is 10 + 10 = 20.
            float atk = Rules.SpecPower * Math.Min(SpecLv(spec, specId), Rules.SpecCap) + Rules.SpecCross * SpecOthers(spec, specId);
            return atk;
        }

        public static string MasteryName(string id)
        {
            // Weapon families use their own names. Other known ids have fixed names, and an
            // unknown id comes back as itself, with null giving "".
            if (id != null && Weapons.TryGetValue(id, out WeaponFamily w)) return w.Name;
            switch (id)
            {
                case "a_cloth":   return "Armadura de Tecido";
                case "a_leather": return "Armadura de Couro";
                case "a_plate":   return "Armadura de Placas";
                case "g_wood":    return "Lenhador";
                case "g_ore":     return "Minerador";
                case "g_fiber":   return "Colheita de Fibra";
                case "g_forage":  return "Coleta de Alimentos";
                case "g_hide":    return "Esfolador";
                case "crafting":  return "Fabricação";
                case "farming":   return "Fazenda";
                default:          return id ?? "";
            }
        }
        public static string SpecName(string id)
        {
            // Fixed cases cover the shared craft ids and the refining ids. The default case strips
            // the two-character prefix and resolves the rest of the line.
            if (string.IsNullOrEmpty(id)) return "";
            switch (id)
            {
                case "c_food":    return "Cozinha";
                case "c_potion":  return "Alquimia";
                case "c_mount":   return "Montarias";
                case "r_plank":   return "Serraria (tábuas)";
                case "r_bar":     return "Fundição (barras)";
                case "r_cloth":   return "Tear (tecidos)";
                case "r_leather": return "Curtume (couros)";
                default:
                    if (id.Length < 3) return id;
                    string line = id.Substring(2);
                    // Artifact lines are checked before plain weapon families, so an artifact name
                    // wins when both could match.
                    foreach (var art in Artifacts) if (line == "w_" + art.Base + "_" + art.Id) return art.Name;
                    if (line.StartsWith("w_", StringComparison.Ordinal) && Weapons.TryGetValue(line.Substring(2), out WeaponFamily w)) return w.Name;
                    // For other lines, the name of the tier-1 item is used with the trailing " " +
                    // TierAdj[1] removed. If the tier-1 item is missing, the raw line is returned.
                    ItemDef first = Item(line + "_t1");
                    if (first == null) return line;
                    string suffix = " " + TierAdj[1];
                    if (!first.Name.EndsWith(suffix, StringComparison.Ordinal)) return first.Name;
                    return first.Name.Substring(0, first.Name.Length - suffix.Length);
            }
        }

        // ============ PROGRESSO: TOMOS E LISTAS DE ESPECIALIZAÇÃO ============
        [GameBuild(Order = 20)] private static void BuildProgress()
        {
            // All lists, the id set and the sibling cache are reset, so a repeated build starts
            // from empty and cached arrays reflect the current data.
            SpecCombatIds.Clear(); SpecCraftIds.Clear(); SpecRefineIds.Clear(); specIds.Clear(); specSiblings.Clear();
            // The array is indexed by tier, and index 0 is unused.
            int[] tm = { 0, 100, 400, 1500, 4000 };
            for (int i = 1; i <= 4; i++) Add(new ItemDef { Id = "tome_t" + i, Name = "Tomo de Sabedoria " + TierAdj[i], Kind = "tome", Family = "tome", Tier = i, Value = tm[i],
                Weight = 0.2f, Desc = "Use para ganhar " + Rules.TomeFame[i] + " de Fama na arma equipada (maestria e especialização). Achado em baús raros." });
            // Listas de especialização na ordem de entrada em Items e Recipes
            foreach (var d in Items.Values) { string cs = SpecCombatId(d); if (cs != null && specIds.Add(cs)) SpecCombatIds.Add(cs); }
            // specIds.Add returns false for an id already seen, so each id is listed once, at its
            // first occurrence. Ids starting with 'r' (SpecCraftId's "r_" prefix) go to the refine
            // list, and all others go to the craft list.
            foreach (var r in Recipes.Values) { string cs = SpecCraftId(r); if (cs != null && specIds.Add(cs)) { if (cs[0] == 'r') SpecRefineIds.Add(cs); else SpecCraftIds.Add(cs); } }
        }

        // ============ REPUTAÇÃO POR FACÇÃO ============
        public static FortDef FortNear(string zone, float x, float z, float r)
        {
            // Squared distance is compared with r² to avoid a square root. The first fort in list
            // order that lies in range is returned.
            foreach (var f in Forts) if (f.Zone == zone && (f.X - x) * (f.X - x) + (f.Z - z) * (f.Z - z) <= r * r) return f;
            return null;
        }
        public static string FortGuardId(int faction)
        {
            // Faction 2 maps to the elf guard. Every other value maps to the pirate guard.
            return faction == 2 ? "fort_guard_elf" : "fort_guard_pirate";
        }
        [GameBuild(Order = 85)] private static void BuildReputacao()
        {
            // Fortim numa zona + o Juiz ao lado dele
            void Fort(string zone, int faction, string name, float x, float z)
            {
                // Zones that are not found are skipped without adding a fort.
                if (!Zones.TryGetValue(zone, out ZoneDef zd)) return;
                Forts.Add(new FortDef { Zone = zone, Faction = faction, Name = name, X = x, Z = z });
                // Any judge already present with this id is removed first, so rerunning the build
                // does not duplicate it.
                zd.Npcs.RemoveAll(n => n.Role == "juiz" && n.Id == zone + "_juiz");
                zd.Npcs.Add(new NpcDef { Id = zone + "_juiz", Name = "Juiz — " + name, Role = "juiz", Model = "skin_fk_blacksmith_male", X = x + 3f, Z = z + 3f, Yaw = 180f });
                // Only a negative Color is replaced, so a colour that is already set stays.
                if (zd.Color < 0) zd.Color = 1;
            }

            // Forts is emptied before the two forts are added again.
            Forts.Clear();
            Fort("arquipelago", 1, "Fortim da Irmandade", -90f, 150f);
            Fort("ambar", 2, "Vigília de Sylvaris", -30f, 150f);

            // Guard ids come from FortGuardId, so lookups by faction resolve to these same ids.
            var guards = new (string id, string name, string model, int faction)[]
            {
                (FortGuardId(1), "Guarda da Irmandade", "renegade", 1),
                (FortGuardId(2), "Guarda de Sylvaris", "darkelf", 2),
            };
            foreach (var g in guards)
            {
                string model = g.model;
                M(g.id, g.name, model, 4, 0, m =>
                {
                    m.Guard = true;
                    m.Role = "guard";
                    m.ChestTier = 0;
                    m.Xp = 0;
                    m.SilverMin = 0;
                    m.SilverMax = 0;
                    m.Aggro = Rules.FortGuardAggro;
                    m.Scale = 1.15f;
                    // Guard Hp is MobHp(4, 1, false) × FortGuardHp, truncated to int.
                    m.Hp = (int)(Rules.MobHp(4, 1, false) * Rules.FortGuardHp);
                    m.Dmg = (int)Rules.MobDmg(4, 1, false);
                    m.Fallback = model;
                    m.ChargeCd = 10f;
                }).Loot.Clear();
            }
            // TitleName returns "" for a null or unknown id instead of throwing.
            Titles[HonoredTitle] = "Honrado";
            Systems.Add("reputacao");
        }

        // ============ CONSULTAS ============
        public static bool SystemOn(string needs) { return string.IsNullOrEmpty(needs) || Systems.Contains(needs); }

        public static ChallengeDef Challenge(string id)
        {
            // A linear scan returns the first matching id, or null if none matches. The same holds
            // for Ach and AgendaOf.
            foreach (var c in Challenges) if (c.Id == id) return c;
            return null;
        }
        public static AchDef Ach(string id)
        {
            foreach (var a in Achs) if (a.Id == id) return a;
            return null;
        }
        public static AgendaDef AgendaOf(string id)
        {
            foreach (var a in Agenda) if (a.Id == id) return a;
            return null;
        }
        public static string TitleName(string id)
        {
            if (id == null || !Titles.TryGetValue(id, out string name)) return "";
            return name;
        }
        public static List<string> MapsFor(int faction)
        {
            var maps = new List<string>();
            // Only zones with an empty Tpl are listed. Among them, unsafe zones always qualify,
            // and safe zones qualify if they are neutral (faction 0) or belong to the asker's
            // faction. A safe faction-2 zone is therefore left out for faction 1.
            foreach (var z in Zones.Values)
                if (z.Tpl == "" && (!z.Safe || z.Faction == 0 || z.Faction == faction)) maps.Add(z.Id);
            return maps;
        }
    }
}
