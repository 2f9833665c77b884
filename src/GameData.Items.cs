/*
 * Registers the game's items and crafting recipes, and supplies the helpers that build monster
 * definitions and reference combat figures. BuildItems fills Items through Add, using ids made of
 * a family, a slot and a "_tN" tier suffix. BuildRecipes fills Recipes through R and refers to
 * those same ids as outputs and ingredients, so the two naming schemes must stay in step. Item
 * values and craft fees both come from Rules tables such as RefinedValue, so an item's price and
 * its recipe fee scale together. The mob helpers chain on MobDef and write into Mobs, and Thrower
 * needs its base mob to be registered first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>Conteúdo do jogo: itens, receitas, mobs, boss.</summary>
    public static partial class GameData
    {
        /// <summary>
        /// Returns an empty string when both multipliers are exactly 1. Otherwise P prints the
        /// distance from 1 as a whole percentage, and the sign is chosen separately. For example,
        /// PveDmg 1.15 and PveTaken 0.9 give "+15% de dano e −10% de dano recebido". If only one
        /// multiplier differs, the other still prints as 0%.
        /// </summary>
        public static string PveText(WeaponFamily w)
        {
            string P(float v) => Math.Round(Math.Abs(v - 1f) * 100).ToString(CultureInfo.InvariantCulture) + "%";
            if (w.PveDmg == 1f && w.PveTaken == 1f) return "";
            return ". Contra monstros: " + (w.PveDmg >= 1f ? "+" : "−") + P(w.PveDmg) + " de dano e " +
                   (w.PveTaken <= 1f ? "−" : "+") + P(w.PveTaken) + " de dano recebido.";
        }
        /// <summary>
        /// Base weapons are those with no Req. The query is lazy, so it reflects Weapons at the
        /// moment it is enumerated.
        /// </summary>
        public static IEnumerable<WeaponFamily> BaseWeapons(int faction) =>
            Weapons.Values.Where(w => w.Faction == faction && w.Req == null);
        /// <summary>
        /// Adds the direct Heal to the total regeneration of the ally buff, which is RegenPct × Dur
        /// / 100. For example, RegenPct 2 with Dur 10 adds 0.2.
        /// </summary>
        public static float SupportPower(SkillDef k) =>
            k.Heal + (k.AllyBuff != null ? Buffs[k.AllyBuff].RegenPct * Buffs[k.AllyBuff].Dur / 100f : 0f);

        /// <summary>
        /// Stores the item under its Id, so a later Add with the same Id overwrites the earlier
        /// one.
        /// </summary>
        static ItemDef Add(ItemDef d) { Items[d.Id] = d; return d; }
        /// <summary>
        /// Turns a fraction into a percentage with at most one decimal and a comma as separator.
        /// For example, 0.125 gives "12,5%" and 0.1 gives "10%".
        /// </summary>
        static string Pct(float v) => (v * 100).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + "%";
        /// <summary>
        /// Each per-tier array is indexed directly by t, so it needs an entry at index t. A null
        /// array means the cape lacks that stat and adds nothing. Ooc is held in percentage points,
        /// so it is divided by 100 before Pct. For example, Ooc[t] = 1.5 shows as "+1,5%/s".
        /// </summary>
        public static string CapeText(CapeType c, int t)
        {
            List<string> p = new List<string>();
            if (c.Speed != null) p.Add("+" + Pct(c.Speed[t] - 1) + " velocidade");
            if (c.Carry != null) p.Add("+" + c.Carry[t].ToString("0") + " kg de carga");
            if (c.Taken != null) p.Add("-" + Pct(1 - c.Taken[t]) + " dano sofrido");
            if (c.Dmg != null) p.Add("+" + Pct(c.Dmg[t] - 1) + " dano");
            if (c.Leech != null) p.Add(Pct(c.Leech[t]) + " de roubo de vida");
            if (c.Ooc != null) p.Add("+" + Pct(c.Ooc[t] / 100) + "/s de vida fora de combate");
            if (c.Heal != null) p.Add("+" + Pct(c.Heal[t] - 1) + " cura recebida");
            return string.Join(", ", p);
        }

        static void BuildItems()
        {
            // Resources, Refined, ResNames and RefNames are parallel arrays by index i, so the
            // four resource lines must line up across all of them.
            for (int t = 1; t <= 6; t++)
                for (int i = 0; i < 4; i++)
                {
                    Add(new ItemDef { Id = Resources[i] + "_t" + t, Name = ResNames[i][t], Kind = "mat", Family = Resources[i], Tier = t, Value = Rules.RawValue[t], Weight = 0.35f, Desc = "Recurso bruto T" + t + "." });
                    Add(new ItemDef { Id = Refined[i] + "_t" + t, Name = RefNames[i][t], Kind = "mat", Family = Refined[i], Tier = t, Value = Rules.RefinedValue[t], Weight = 0.3f, Desc = "Material refinado T" + t + "." });
                }
            for (int t = 1; t <= 4; t++)
            {
                // The empty first name lets tier t index the array directly.
                Add(new ItemDef { Id = "essence_t" + t, Name = new[] { "", "Essência Tênue", "Essência Viva", "Essência Radiante", "Essência Primordial" }[t], Kind = "mat", Family = "essence", Tier = t, Value = Rules.EssenceValue[t], Weight = 0.05f, Desc = "Solta por elites e chefes. Usada em equipamentos T3+ e poções." });
                // A weapon's value is (N1 + N2) × RefinedValue[t]. Its recipe fee at the forge is
                // computed from the same product.
                foreach (var w in Weapons.Values)
                    Add(new ItemDef { Id = "w_" + w.Id + "_t" + t, Name = w.Name + " " + TierAdj[t], Kind = "weapon", Family = w.Id, Slot = "weapon", Tier = t, Faction = w.Faction, Stack = false, Weight = 3f, Value = (w.N1 + w.N2) * Rules.RefinedValue[t], Desc = w.Role + PveText(w) });
                foreach (var ty in ArmorTypes)
                    foreach (var sl in ArmorSlots)
                    {
                        // f scales head and foot pieces to half of a chest piece for value,
                        // weight, Hp, Armor and the plate penalty. For example, a plate helmet
                        // weighs 4 × 0.5 = 2.
                        float f = sl == "chest" ? 1f : 0.5f;
                        var d = new ItemDef
                        {
                            Id = "a_" + ty + "_" + sl + "_t" + t, Kind = "armor", Family = ty, Slot = sl, Tier = t, Stack = false,
                            Value = (sl == "chest" ? 16 : 8) * Rules.RefinedValue[t],
                            Weight = ty == "plate" ? 4f * f : ty == "leather" ? 2.5f * f : 1.5f * f,
                            Name = (sl == "head" ? (ty == "plate" ? "Elmo" : ty == "leather" ? "Capuz" : "Chapéu") : sl == "chest" ? (ty == "plate" ? "Couraça" : ty == "leather" ? "Gibão" : "Manto") : (ty == "plate" ? "Grevas" : ty == "leather" ? "Botas" : "Sandálias")) + " de " + (ty == "plate" ? "Placas" : ty == "leather" ? "Couro" : "Tecido") + " " + TierAdj[t]
                        };
                        // tyn indexes ArmorHp and ArmorDef, so ArmorTypes must keep the same order
                        // as those Rules arrays. Hp is also multiplied by GearHp[t], but Armor
                        // does not change with tier. Both are truncated by the int cast.
                        int tyn = Array.IndexOf(ArmorTypes, ty); float gear = Rules.GearHp[t];
                        d.Hp = (int)(Rules.ArmorHp[tyn] * f * gear);
                        d.Armor = (int)(Rules.ArmorDef[tyn] * f);
                        // Only plate lowers the damage the wearer deals. With penalty p, a chest
                        // gives 1 − p and any other slot gives 1 − p/2.
                        if (ty == "plate") d.DmgMul = 1f - Rules.PlateDmgPenalty * f;
                        SkillDef sk = ArmorSkill(ty, sl);
                        // The chest passes strength 2 to ArmorPassive and the other slots pass 1.
                        // The number shown in parentheses is 5 for chest, 6 for head and 7 for the
                        // remaining slot.
                        d.Desc = ArmorPassive(ty, sl == "chest" ? 2 : 1) + (sk != null ? "\nHabilidade (" + (sl == "chest" ? 5 : sl == "head" ? 6 : 7) + "): " + sk.Name + " — " + sk.Desc : "");
                        Add(d);
                    }
                // A potion is valued at six refined materials of its tier.
                Add(new ItemDef { Id = "potion_t" + t, Name = "Poção de Vida " + TierAdj[t], Kind = "potion", Tier = t, Heal = Rules.PotionHeal[t], Value = 6 * Rules.RefinedValue[t], Weight = 0.2f, Desc = "Recupera vida instantaneamente (recarga 20s)." });
            }
            // The carry table is repeated in Desc, so both copies must change together. Index 0 is
            // unused; for example, tier 3 gives 130 kg.
            for (int t = 1; t <= 4; t++)
                Add(new ItemDef { Id = "bag_t" + t, Name = "Mochila " + TierAdj[t], Kind = "bag", Slot = "bag", Tier = t, Stack = false, Value = 16 * Rules.RefinedValue[t], Weight = 0f, Carry = new[] { 0, 40, 80, 130, 200 }[t], Desc = "+" + new[] { 0, 40, 80, 130, 200 }[t] + " kg de carga." });
            // The value is 8 × RefinedValue[t], plus EssenceValue[t] × (t − 2) from tier 3 upward:
            // one essence at tier 3 and two at tier 4. Stats with a null array fall back to the
            // neutral values, 1 for multipliers and 0 for flat bonuses.
            foreach (var c in Capes) for (int t = 1; t <= 4; t++)
                Add(new ItemDef { Id = "cape_" + c.Id + "_t" + t, Name = c.Name + " " + TierAdj[t], Kind = "cape", Family = c.Id, Slot = "cape", Tier = t, Faction = c.Faction, Stack = false, Value = 8 * Rules.RefinedValue[t] + (t >= 3 ? Rules.EssenceValue[t] * (t - 2) : 0), Weight = 1f,
                    SpeedMul = c.Speed != null ? c.Speed[t] : 1f, Carry = c.Carry != null ? c.Carry[t] : 0, TakenMul = c.Taken != null ? c.Taken[t] : 1f, DmgMul = c.Dmg != null ? c.Dmg[t] : 1f, Leech = c.Leech != null ? c.Leech[t] : 0, RegenOoc = c.Ooc != null ? c.Ooc[t] : 0, HealMul = c.Heal != null ? c.Heal[t] : 1f,
                    Desc = CapeText(c, t) + "." + (c.Faction != Fac.None ? " Exclusiva da " + Fac.Short(c.Faction) + "." : "") });
            // Mounts are fixed entries rather than tier formulas. Each Desc restates MountSpeed
            // and Carry in text, so numbers and text must be edited together.
            Add(new ItemDef { Id = "mount_mule", Name = "Mula de Carga", Kind = "mount", Slot = "mount", Tier = 1, Stack = false, Value = 400, MountSpeed = 1.35f, Carry = 220f, MountHp = 250, Model = "mule", Weight = 0, Desc = "+35% velocidade, +220 kg de carga." });
            Add(new ItemDef { Id = "mount_horse", Name = "Cavalo de Montaria", Kind = "mount", Slot = "mount", Tier = 2, Stack = false, Value = 1500, MountSpeed = 1.65f, Carry = 110f, MountHp = 400, Model = "horse", Weight = 0, Desc = "+65% velocidade, +110 kg de carga." });
            Add(new ItemDef { Id = "mount_warhorse", Name = "Cavalo de Guerra", Kind = "mount", Slot = "mount", Tier = 3, Stack = false, Value = 5200, MountSpeed = 1.55f, Carry = 160f, MountHp = 1100, Model = "warhorse", Weight = 0, Desc = "+55% velocidade, +160 kg, muita vida: aguenta emboscadas." });
            Add(new ItemDef { Id = "mount_stag", Name = "Cervo Ancestral", Kind = "mount", Slot = "mount", Tier = 4, Faction = Fac.Elves, Stack = false, Value = 15000, MountSpeed = 1.85f, Carry = 90f, MountHp = 700, Regen = 2f, Model = "stag", Weight = 0, Desc = "Montaria da Aliança: +85% velocidade e regenera 2% de vida/s montado." });
            Add(new ItemDef { Id = "mount_bear", Name = "Urso Corsário", Kind = "mount", Slot = "mount", Tier = 4, Faction = Fac.Pirates, Stack = false, Value = 15000, MountSpeed = 1.6f, Carry = 260f, MountHp = CalfHonorBuffalo, Model = "bear", Weight = 0, Desc = "Montaria da Irmandade: +60% velocidade, +260 kg e couraça enorme." });
            // Cultivo
            AddMaterial("seed_carrot", "Semente de Cenoura", 6, "Plante na fazenda. Colheita em 8 h (60–120 cenouras).", "seed");
            // Produce ids such as "carrot", "wheat" and "herb" have no tier suffix, and recipes
            // below refer to them by these exact names.
            AddMaterial("carrot", "Cenoura", 5, "Cultivo T1.", "mat");
            AddMaterial("seed_wheat", "Semente de Trigo", 10, "Plante na fazenda. Colheita em 14 h (60–120 trigos).", "seed");
            AddMaterial("wheat", "Trigo", 8, "Cultivo T2.", "mat");
            AddMaterial("seed_pumpkin", "Semente de Abóbora", 18, "Plante na fazenda. Colheita em 20 h (60–120 abóboras).", "seed");
            AddMaterial("pumpkin", "Abóbora", 14, "Cultivo T3.", "mat");
            AddMaterial("seed_herb", "Muda de Erva-Lunar", 14, "Plante no Herbário. Colheita em 16 h (60–120 ervas).", "seed");
            AddMaterial("herb", "Erva-Lunar", 12, "Ingrediente de poções.", "mat");
            AddMaterial("chick", "Pintinho", 40, "Coloque num cercado. Vira galinha em 20 h e depois produz 40–80 ovos a cada 10 h (come 10 cenouras por coleta).", "seed");
            AddMaterial("egg", "Ovo", 9, "Produto da fazenda.", "mat");
            AddMaterial("calf", "Bezerro", 120, "Coloque num cercado. Vira vaca em 22 h e depois produz 40–80 leites a cada 11 h (come 10 trigos por coleta).", "seed");
            AddMaterial("milk", "Leite", 16, "Produto da fazenda.", "mat");
            AddMaterial("meat", "Carne Crua", 7, "Solta por animais.", "mat");
            AddMaterial("fish", "Peixe", 9, "Vendido no porto.", "mat");
            // Cultivo de fronteira (T4) + ingredientes e pratos exclusivos de fronteira
            AddMaterial("seed_saffron", "Bulbo de Açafrão-Dourado", 30, "Plante na fazenda. Colheita em 22 h (60–120 açafrões).", "seed");
            AddMaterial("saffron", "Açafrão-Dourado", 24, "Cultivo T4: tempero dos pratos lendários.", "mat");
            AddMaterial("sugarcane", "Cana-de-Açúcar", 6, "Colhida nos canaviais da Costa dos Náufragos. Ingrediente da cozinha pirata.", "mat");
            AddMaterial("saltfish", "Peixe Salgado", 8, "Solto pelas criaturas da Costa dos Náufragos. Ingrediente da cozinha pirata.", "mat");
            AddMaterial("berries", "Frutas Silvestres", 6, "Colhidas nos arbustos do Bosque de Sylva. Ingrediente da cozinha élfica.", "mat");
            AddMaterial("mushroom", "Cogumelo-do-Bosque", 6, "Colhido à sombra das árvores do Bosque de Sylva. Ingrediente da cozinha élfica.", "mat");
            // The value is 20t² + 20, giving 40, 100, 200 and 340 for tiers 1–4. The Buff key
            // equals the item id, so a buff must exist under that key. The item itself is always
            // Fac.None; faction exclusivity is set on the recipe instead.
            foreach (var f in Foods) for (int t = 1; t <= 4; t++)
                Add(new ItemDef { Id = "food_" + f.Id + "_t" + t, Name = f.Name + " T" + t, Kind = "food", Family = f.Id, Faction = Fac.None, Tier = t, Buff = "food_" + f.Id + "_t" + t, Value = 20 * t * t + 20, Weight = 0.3f, Desc = f.Text(t) + " por 30 min. Só uma comida ativa por vez." + (f.Faction != Fac.None ? " Receita exclusiva da " + Fac.Short(f.Faction) + "." : "") });
            // The item's Buff points to "mount_fed", not to an id derived from the item.
            Add(new ItemDef { Id = "mount_feed", Name = "Ração de Montaria", Kind = "food", Tier = 1, Buff = "mount_fed", Value = 60, Weight = 0.3f, Desc = "Montaria +10% de velocidade por 20 min." });
            // A dungeon map is worth 60 times the base monster silver of its tier.
            for (int t = 1; t <= 4; t++)
                Add(new ItemDef { Id = "dmap_t" + t, Name = "Mapa de Masmorra " + TierAdj[t], Kind = "dmap", Tier = t, Value = 60 * Rules.MobSilver[t], Weight = 0.1f, Desc = "Solto por monstros T" + t + ". Use numa zona aberta para abrir, ao seu lado, a entrada de uma masmorra melhorada T" + t + " só para você e seu grupo (15 min)." });
            // Premium / economia
            foreach (int pd in new[] { 3, 7, 30 })
                Add(new ItemDef { Id = "premium_" + pd, Name = "Selo Premium (" + pd + " dias)", Kind = "premium", Tier = 4, Heal = pd, Value = 0, Weight = 0f, Desc = "Use para ativar ou estender o Premium por " + pd + " dias: +50% de Fama, +50% coleta, +50% prata de monstros, 10.000 de Foco por dia, imposto do mercado pela metade, plantações em dobro e animais 2× mais rápidos." });
            // Value 0 and Weight 0 make these war currencies weightless and worth nothing in
            // silver.
            Add(new ItemDef { Id = "bloodstone", Name = "Pedra de Sangue", Kind = "mat", Tier = 4, Value = 0, Weight = 0f, Desc = "Ganha pela participação na Guerra de Facções e por abater inimigos em zonas disputadas. O Mestre de Guerra usa para lapidar a qualidade do seu equipamento e troca por itens." });
            Add(new ItemDef { Id = "war_token", Name = "Insígnia de Guerra", Kind = "mat", Tier = 4, Value = 0, Weight = 0f, Desc = "Ganha na Guerra de Facções. Troque com o Mestre de Guerra." });
        }

        /// <summary>
        /// ins holds alternating (string id, int count) pairs. An odd length or a wrongly typed
        /// entry throws on the casts. The recipe Id is the output id, so there is one recipe per
        /// output, and registering it again replaces it.
        /// </summary>
        static void R(string station, string outId, int count, int silver, params object[] ins)
        {
            var r = new RecipeDef { Id = outId, Station = station, Out = outId, Count = count, Silver = silver };
            for (int i = 0; i < ins.Length; i += 2) r.In.Add(new Ingredient((string)ins[i], (int)ins[i + 1]));
            Recipes[r.Id] = r;
        }
        static void BuildRecipes()
        {
            // Tier 1 refining needs only raw material and has no fee. From tier 2 on, a recipe
            // also needs one refined unit of the tier below, which chains the tiers. For example,
            // tier 3 takes Resources[i]_t3 × RefineRaw[3] plus Refined[i]_t2 × 1.
            for (int t = 1; t <= 6; t++)
                for (int i = 0; i < 4; i++)
                {
                    if (t == 1) R(RefineStation[i], Refined[i] + "_t1", 1, 0, Resources[i] + "_t1", Rules.RefineRaw[1]);
                    else R(RefineStation[i], Refined[i] + "_t" + t, 1, Rules.CraftFee(Rules.RefinedValue[t], t), Resources[i] + "_t" + t, Rules.RefineRaw[t], Refined[i] + "_t" + (t - 1), 1);
                }
            for (int t = 1; t <= 4; t++)
            {
                foreach (var w in Weapons.Values)
                {
                    // Only the first entry of In1 and In2 is used as the ingredient family. Tier 3
                    // adds 2 essence and tier 4 adds 4.
                    var pieces = new List<object> { w.In1[0] + "_t" + t, w.N1, w.In2[0] + "_t" + t, w.N2 };
                    if (t >= 3) { pieces.Add("essence_t" + t); pieces.Add(t == 3 ? 2 : 4); }
                    R("forja", "w_" + w.Id + "_t" + t, 1, Rules.CraftFee((w.N1 + w.N2) * Rules.RefinedValue[t], t), pieces.ToArray());
                }
                foreach (var ty in ArmorTypes)
                    foreach (var sl in ArmorSlots)
                    {
                        // Material pairs: plate uses bar and leather, leather uses leather and
                        // cloth, cloth uses cloth and plank. A chest takes 12 + 4 and other slots
                        // take 6 + 2, so the fee base is 16 or 8 refined values, the same as the
                        // item Value. Only chests need essence: 1 at tier 3 and 2 at tier 4.
                        string mat = ty == "plate" ? "bar" : ty == "leather" ? "leather" : "cloth";
                        string second = ty == "plate" ? "leather" : ty == "leather" ? "cloth" : "plank";
                        int n1 = sl == "chest" ? 12 : 6, n2 = sl == "chest" ? 4 : 2;
                        var pieces = new List<object> { mat + "_t" + t, n1, second + "_t" + t, n2 };
                        if (t >= 3 && sl == "chest") { pieces.Add("essence_t" + t); pieces.Add(t == 3 ? 1 : 2); }
                        R("armaria", "a_" + ty + "_" + sl + "_t" + t, 1, Rules.CraftFee((n1 + n2) * Rules.RefinedValue[t], t), pieces.ToArray());
                    }
                {
                    // Its 16 materials match the 16 × RefinedValue used for the fee and for the
                    // bag's Value. One essence is added from tier 3.
                    var pieces = new List<object> { "leather_t" + t, 8, "cloth_t" + t, 8 };
                    if (t >= 3) { pieces.Add("essence_t" + t); pieces.Add(1); }
                    R("armaria", "bag_t" + t, 1, Rules.CraftFee(16 * Rules.RefinedValue[t], t), pieces.ToArray());
                }
                foreach (var c in Capes)
                {
                    var pieces = new List<object> { "cloth_t" + t, 4, c.Second + "_t" + t, 4 };
                    // The base essence count is 0, 1 or 2 for tiers up to 2, tier 3 and tier 4.
                    // Faction capes add one more. For example, a faction cape at tier 2 needs 1
                    // essence_t2.
                    int es = t == 4 ? 2 : t == 3 ? 1 : 0; if (c.Faction != Fac.None) es++;
                    if (es > 0) { pieces.Add("essence_t" + t); pieces.Add(es); }
                    R("armaria", "cape_" + c.Id + "_t" + t, 1, Rules.CraftFee(8 * Rules.RefinedValue[t], t), pieces.ToArray());
                    // The faction is copied from the cape onto the recipe after R, because R has
                    // no faction parameter.
                    Recipes["cape_" + c.Id + "_t" + t].Faction = c.Faction;
                }
                {
                    // Each craft yields 2 potions for a fee of 2t silver. Tier 1 uses 1 carrot.
                    // Higher tiers use essence from the tier below, t − 1 units. For example, tier
                    // 3 takes herb × PotionHerb[3] plus essence_t2 × 2.
                    R("alquimia", "potion_t" + t, 2, 2 * t, "herb", PotionHerb[t], t == 1 ? "carrot" : "essence_t" + (t - 1), t == 1 ? 1 : t - 1);
                }
                foreach (var f in Foods)
                {
                    var pieces = new List<object> { f.Main, FoodMain[t] };
                    if (f.Side != null) { pieces.Add(f.Side); pieces.Add(t); }
                    // From tier 2 the tier spice is added × 2, unless it is already the main or
                    // side ingredient, which would otherwise put the same id in the list twice.
                    if (t >= 2 && FoodSpice[t] != f.Main && FoodSpice[t] != f.Side) { pieces.Add(FoodSpice[t]); pieces.Add(2); }
                    R("cozinha", "food_" + f.Id + "_t" + t, 1, 0, pieces.ToArray());
                    Recipes["food_" + f.Id + "_t" + t].Faction = f.Faction;
                }
            }
            // One craft of mount feed yields 2.
            R("cozinha", "mount_feed", 2, 0, "wheat", 3, "carrot", 3);
            R("estabulo", "mount_mule", 1, 250, "hide_t1", 10, "plank_t1", 6);
            R("estabulo", "mount_horse", 1, 900, "leather_t2", 12, "cloth_t2", 6, "wheat", 10);
            R("estabulo", "mount_warhorse", 1, 3000, "leather_t3", 16, "bar_t3", 14, "essence_t3", 3);
            R("estabulo", "mount_stag", 1, 8000, "leather_t4", 20, "cloth_t4", 16, "essence_t4", 6);
            R("estabulo", "mount_bear", 1, 8000, "leather_t4", 20, "bar_t4", 16, "essence_t4", 6);
        }

        // ---------------------------------------------------------- modelo de simulação de combate
        public static float RefDps(int tier)
        {
            // Averages over non-support weapons with positive Dmg. Skipping Dmg ≤ 0 avoids
            // dividing by zero. Each weapon's tier damage is turned into DPS by its own Dps/Dmg
            // ratio and divided by DmgForca. The mean is then scaled by MobSkillGain. If no weapon
            // qualifies, the result is 0.
            float s = 0; int n = 0;
            foreach (var w in Weapons.Values)
            {
                if (w.Support || w.Dmg <= 0) continue;
                s += Rules.WeaponDamage(w, tier, 0, Rules.TierMastery[tier]) * w.Dps / w.Dmg / w.DmgForca;
                n++;
            }
            return n > 0 ? s / n * Rules.MobSkillGain[tier] : 0;
        }
        public static float RefEhp(int tier)
        {
            // Uses the leather set of the tier as reference gear. Missing pieces are skipped, so a
            // tier with no armour items gives BaseHp / Mitigation(0).
            int hp = Rules.BaseHp; int def = 0;
            foreach (var sl in ArmorSlots)
            {
                var it = Item("a_leather_" + sl + "_t" + tier); if (it == null) continue;
                hp += it.Hp; def += it.Armor;
            }
            return hp / Rules.Mitigation(def);
        }

        // ------------------------------------------------------------------ monstros
        static MobDef SoloBoss(this MobDef m)
        {
            // Only Hp and Dmg are replaced, by rank 2 values with the flag set to true. Every
            // other field set by M stays as it was.
            m.Hp = (int)Rules.MobHp(m.Tier, 2, true);
            m.Dmg = (int)Rules.MobDmg(m.Tier, 2, true);
            return m;
        }
        static MobDef M(string id, string name, string model, int tier, int rank, Action<MobDef> set = null)
        {
            var m = new MobDef
            {
                Id = id, Name = name, Model = model, Tier = tier, Rank = rank,
                Hp = (int)Rules.MobHp(tier, rank, false), Dmg = (int)Rules.MobDmg(tier, rank, false),
                Xp = Rules.MobXp(tier, rank),
                SilverMin = Rules.MobSilver[tier] * Rules.MobSilverMul(rank), SilverMax = 2 * Rules.MobSilver[tier] * Rules.MobSilverMul(rank)
            };
            // Rank 0 keeps the MobDef defaults. Ranks 1 and 2 get a larger model, longer aggro
            // range and a chest of their tier, and rank 2 also gets 3.5 reach.
            if (rank == 1) { m.Scale = 1.25f; m.ChestTier = tier; m.Aggro = 15; }
            if (rank == 2) { m.Scale = 1.7f; m.ChestTier = tier; m.Aggro = 22; m.Range = 3.5f; }
            // set runs after all defaults, so it can override any of them. SilverMax is always
            // built as twice SilverMin before this call.
            set?.Invoke(m);
            Mobs[id] = m; return m;
        }
        /// <summary>
        /// Mini-boss of a scaled dungeon: the tier comes from the id's "_tN" suffix, the stats are
        /// those of min(N, 4) times HighTierMul(N), and the model falls back to <paramref name="fallback"/>.
        /// </summary>
        static MobDef M(string id, string name, string model, string fallback, float scale, Action<MobDef> set)
        {
            // Reads the number after the last "_t"; for example, "dg_x_t6" gives 6. An id without
            // a numeric suffix there fails in int.Parse.
            int t = int.Parse(id.Substring(id.LastIndexOf("_t", StringComparison.Ordinal) + 2));
            float k = Rules.HighTierMul(t);
            // For t = 6, the stats are built as tier 4, rank 1, then multiplied by HighTierMul(6).
            // Clamping the tier to 4 keeps tier-keyed loot ids such as essence_t4 pointing at
            // items that exist. The caller's set runs last, so it sees the scaled values.
            return M(id, name, model, Math.Min(t, 4), 1, m =>
            {
                m.Hp = (int)(m.Hp * k); m.Dmg = (int)(m.Dmg * k); m.Xp = (int)(m.Xp * k);
                m.SilverMin = (int)(m.SilverMin * k); m.SilverMax = (int)(m.SilverMax * k);
                m.Fallback = fallback; m.Scale = scale;
                set?.Invoke(m);
            });
        }
        static MobDef L(this MobDef m, string id, float chance, int min = 1, int max = 1)
        {
            // Entries are appended, so chaining L adds several independent drop rolls to the same
            // mob.
            m.Loot.Add(new LootEntry { Id = id, Chance = chance, Min = min, Max = max });
            return m;
        }
        /// <summary>
        /// Hides drop at 90% with a maximum of 2 + 3 × rank (8 for rank 2). Meat drops at 70%, 1–2
        /// pieces.
        /// </summary>
        static MobDef Beast(this MobDef m) => m.L("hide_t" + m.Tier, 0.9f, 1, 2 + m.Rank * 3).L("meat", 0.7f, 1, 2);
        static MobDef Monster(this MobDef m)
        {
            // Dungeon mobs, whose ids start with "dg_", and any ranked mob get essence and dungeon
            // maps. Only dungeon mobs roll "gear" and potions. A rank 0 mob outside a dungeon
            // gains no loot here. The essence maximum is 1 + 2 × rank.
            bool dg = m.Id.StartsWith("dg_", StringComparison.Ordinal);
            if (dg || m.Rank > 0) m.L("essence_t" + m.Tier, Rules.EssenceChance[m.Rank], 1, 1 + m.Rank * 2);
            if (dg) m.L("gear", Rules.GearChance[m.Rank]).L("potion_t" + m.Tier, 0.06f);
            if (dg || m.Rank > 0) m.L("dmap_t" + m.Tier, Rules.MapChance[m.Rank]);
            return m;
        }
        static void Thrower(string baseId, string name, string proj, float range = 15f)
        {
            var b = Mobs[baseId];
            // The variant copies the base mob but has 85% of its Hp, a 2.4 s attack interval and
            // ranged throws. Aggro is raised to at least range + 2, so it notices targets before
            // they are within its throw range.
            var m = new MobDef { Id = baseId + "_thrower", Name = name, Model = b.Model, Tier = b.Tier, Rank = b.Rank, Hp = (int)(b.Hp * 0.85f), Dmg = b.Dmg, Xp = b.Xp, SilverMin = b.SilverMin, SilverMax = b.SilverMax, AtkInterval = 2.4f, Range = range, Speed = b.Speed, Aggro = Math.Max(b.Aggro, range + 2), Scale = b.Scale, Ranged = true, Throw = proj, Loot = b.Loot };
            Mobs[m.Id] = m;
        }
    }
}
