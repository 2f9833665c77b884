/*
 * Registers and looks up mount, offhand, fishing, tracking and prey data in the shared GameData
 * tables (Items through Add, Crops, Breeds, MountSkillDefs, Recipes, Systems). The two methods
 * tagged GameBuild fill those tables, and the static helpers read them afterwards to answer
 * gameplay questions. Examples are market category, a mount's skill in a slot, offhand bonus text,
 * which fish bites, the tracking tier and where free prey may walk. BuildMontarias looks up feed
 * item names in Items when it runs. It falls back to the raw id when a feed item is not registered
 * yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tides
{
    public static partial class GameData
    {
        /// <summary>Categoria do mercado em que um item é listado.</summary>
        public static string MarketCategory(ItemDef d)
        {
            // A null item is filed under "other" before any field is read.
            if (d == null) return "other";
            // Kind wins over Family: a "potion" returns "consumable" even if its Family is also a
            // raw resource. Kinds not listed fall through to the family and id checks below.
            switch (d.Kind)
            {
                case "weapon": return "weapon";
                case "armor": return "armor";
                case "offhand": return "offhand";
                case "cape": return "cape";
                case "bag": return "bag";
                case "mount": return "mount";
                case "potion":
                case "food":
                case "tome": return "consumable";
                case "seed": return "farm";
            }
            // A null Family is replaced by "" so the equality checks below can run.
            string fam = d.Family ?? "";
            // Raw resources are checked before refined ones, so a family present in both arrays is
            // reported as "raw".
            if (Array.IndexOf(Resources, fam) >= 0) return "raw";
            if (Array.IndexOf(Refined, fam) >= 0) return "refined";
            // Enchant items are caught by family, by kind or by id prefix, so an id starting with
            // "rune_" counts even when its Kind is something else.
            if (fam == "essence" || d.Kind == "rune" || d.Kind == "soul" || d.Kind == "relic" || d.Kind == "artifact"
                || d.Id.StartsWith("rune_") || d.Id.StartsWith("soul_") || d.Id.StartsWith("relic_") || d.Id.StartsWith("art"))
                return "enchant";
            // Last resort is a linear scan of every crop. For example, grown_buffalo has Kind
            // "mat", passes every earlier test and returns "farm" because it is the Out of the
            // calf_buffalo crop. A feed such as "wheat" also returns "farm" if nothing earlier
            // matched.
            foreach (var c in Crops.Values)
                if (c.Out == d.Id || c.Feed == d.Id) return "farm";
            return "other";
        }

        /// <summary>Se uma oferta de honra já está liberada (os filhotes exigem as montarias T5).</summary>
        public static bool HonorOpen(HonorOffer o)
            => (o.Id != "calf_buffalo" && o.Id != "calf_rhino" && o.Id != "calf_elephant") || Systems.Contains("montarias_t5");

        /// <summary>A habilidade <paramref name="i"/> de uma montaria de batalha, ou nulo.</summary>
        public static MountSkillDef MountSkillOf(ItemDef mount, int i)
        {
            // Every bad input collapses to null: a null mount, a mount without MountSkills, an
            // out-of-range slot, or an id missing from MountSkillDefs. For the rhino, i = 3 gives
            // null because its array has three entries.
            if (mount == null || mount.MountSkills == null || i < 0 || i >= mount.MountSkills.Length
                || !MountSkillDefs.TryGetValue(mount.MountSkills[i], out var k)) return null;
            return k;
        }

        /// <summary>Se o item faz parte da cadeia das montarias (montaria, filhote ou animal crescido).</summary>
        public static bool MountChain(ItemDef d)
            => d != null && (d.Kind == "mount" || Breeds.ContainsKey(d.Id) || (d.Id != null && d.Id.StartsWith("grown_", StringComparison.Ordinal)));

        /// <summary>
        /// Clearing MountSkillDefs first means a rebuild starts from an empty skill table. The
        /// item, crop, breed and recipe entries below are written by key instead, so repeated ids
        /// replace earlier ones.
        /// </summary>
        [GameBuild(Order = 80)]
        static void BuildMontarias()
        {
            MountSkillDefs.Clear();
            // These buff ids are the values the skill definitions below put in their Buff field,
            // so a skill can refer to "mstun" or "mslow".
            Buff("mstun", "Atordoado pela investida", 1f, b => b.Stun = true);
            Buff("mslow", "Pisoteado (-40% de velocidade)", 3f, b => b.SpeedMul = 0.6f);
            Buff("msilence", "Ensurdecido pelo bramido (sem habilidades)", 1.5f, b => b.Silence = true);
            Buff("mbanner", "Estandarte de Guerra (-20% de dano recebido)", 8f, b => b.TakenMul = 0.8f);

            // Local helper: fills the fields every skill shares, lets the lambda set the
            // shape-specific ones, then stores the skill by id, replacing any earlier skill with
            // the same id.
            void K(string id, string name, string kind, float cd, string desc, Action<MountSkillDef> set)
            {
                var k = new MountSkillDef { Id = id, Name = name, Kind = kind, Cd = cd, Desc = desc };
                set(k);
                MountSkillDefs[id] = k;
            }

            // The Kind string decides which shape fields are filled. "charge" uses Range and
            // Width, "cone" uses Range and Angle, and "area" and "ally" use Radius.
            K("msk_charge", "Investida", "charge", 18f, "Avança 18 m em linha: fere, empurra e atordoa 1 s quem estiver no caminho.",
                k => { k.Range = 18f; k.Width = 3f; k.Mult = Rules.MskChargeMult; k.Push = 3f; k.Buff = "mstun"; });
            K("msk_stomp", "Pisotear", "area", 14f, "Fere quem estiver a 6 m e deixa 40% mais lento por 3 s.",
                k => { k.Radius = 6f; k.Mult = Rules.MskStompMult; k.Buff = "mslow"; });
            // Only the ram sets GuardMul. It also has no Buff, so it applies no timed effect.
            K("msk_ram", "Aríete", "cone", 25f, "Golpe à frente com 4× de dano em guardas de torre e de fortim (e nos portões, quando existirem).",
                k => { k.Range = 5f; k.Angle = 70f; k.Mult = Rules.MskRamMult; k.GuardMul = Rules.RamGuardMul; });
            K("msk_sweep", "Varrer", "cone", 12f, "Leque de 8 m à frente: fere e empurra 4 m.",
                k => { k.Range = 8f; k.Angle = 120f; k.Mult = Rules.MskSweepMult; k.Push = 4f; });
            // The banner sets no Mult, so it keeps MountSkillDef's default.
            K("msk_banner", "Estandarte de Guerra", "ally", 40f, "Aliados a 12 m (e você) recebem 20% menos dano por 8 s.",
                k => { k.Radius = 12f; k.Buff = "mbanner"; });
            K("msk_roar", "Bramido", "area", 45f, "Inimigos a 10 m ficam sem habilidades por 1,5 s.",
                k => { k.Radius = 10f; k.Mult = Rules.MskRoarMult; k.Buff = "msilence"; });

            // Local helper that registers one breed as four linked entries: the seed item, the
            // adult item, a crop keyed by the seed, and a breed keyed by the seed. The "grown"
            // argument is the mount id the breed leads to.
            void B(string seed, string seedName, string adult, string adultName, string cropName, int tier, int hours,
                   string feed, int feedN, float baby, float babyFocus, int value, int adultValue,
                   string art, string grown, string from, string[] drops)
            {
                // Falls back to the raw id as the display name when the feed item is not in Items.
                string feedName = Items.TryGetValue(feed, out var fd) ? fd.Name : feed;
                Add(new ItemDef
                {
                    Id = seed, Name = seedName, Kind = "seed", Tier = tier, Value = value, Weight = 3f,
                    Desc = "Coloque num Cercado da ilha. Cresce em " + hours + " h (metade com Premium); ao recolher come "
                        + feedN + " " + feedName + " e vira " + adultName + ", que o Estábulo transforma em montaria. " + from,
                });
                Add(new ItemDef
                {
                    Id = adult, Name = adultName, Kind = "mat", Tier = tier, Stack = false, Value = adultValue, Weight = 20f,
                    Desc = "Animal criado na ilha. Leve ao Estábulo da capital para virar montaria (a Selaria da ilha vai só até o T4).",
                });
                // Hours become seconds, so 88 h gives GrowSec 316800. Min and Max are both 1 and
                // SeedBack is 0.
                Crops[seed] = new CropDef
                {
                    Seed = seed, Out = adult, Name = cropName, GrowSec = hours * 3600, Min = 1, Max = 1, Tier = tier,
                    Animal = true, Feed = feed, FeedN = feedN, SeedBack = 0f,
                };
                // DropMobs holds the mob ids passed in, which may be an empty array.
                Breeds[seed] = new BreedDef
                {
                    Seed = seed, Adult = adult, Art = art, Grown = grown, Baby = baby, BabyFocus = babyFocus, Faction = 0, DropMobs = drops,
                };
            }

            // Builds mob ids in the same format as PreyId. For example, ("plateau", false, 2)
            // gives "rare_plateau_t2" and ("steppe", true, 4) gives "hidden_steppe_t4".
            string Prey(string fam, bool hunt, int t) => (hunt ? "hidden_" : "rare_") + fam + "_t" + t;

            // Cargo mounts have no MountSkills, so MountSkillOf returns null for every slot on
            // them.
            Add(new ItemDef
            {
                Id = "mount_buffalo", Name = "Búfalo Cargueiro", Kind = "mount", Slot = "mount", Tier = 5, Stack = false, Value = 18000,
                MountSpeed = 1.2f, Carry = 900f, MountHp = 1800, Model = "buffalo", MountKind = "cargo",
                MountUp = 2f, MountSeat = 1.25f, MountEye = 2.6f, Weight = 0f,
                Desc = "Montaria de carga: +20% velocidade, +900 kg. Não galopa e leva 2 s para subir.",
            });
            Add(new ItemDef
            {
                Id = "mount_elephant", Name = "Elefante Mercador", Kind = "mount", Slot = "mount", Tier = 6, Stack = false, Value = 45000,
                MountSpeed = 1.1f, Carry = 1800f, MountHp = 3500, Model = "elephant", MountKind = "cargo",
                MountUp = 2f, MountSeat = 2.3f, MountEye = 3.7f, Weight = 0f,
                Desc = "Montaria de carga: +10% velocidade, +1.800 kg. Não galopa e leva 2 s para subir.",
            });
            // Battle mounts list skill ids that must already be in MountSkillDefs. MountSkillOf
            // indexes this array by slot, 0 to 2.
            Add(new ItemDef
            {
                Id = "mount_rhino", Name = "Rinoceronte de Cerco", Kind = "mount", Slot = "mount", Tier = 5, Stack = false, Value = 40000,
                MountSpeed = 1.25f, Carry = 100f, MountHp = 6000, Model = "rhino", MountKind = "battle",
                MountUp = 4f, MountSeat = 1.45f, MountEye = 2.9f, Weight = 0f,
                MountSkills = new[] { "msk_charge", "msk_stomp", "msk_ram" },
                Desc = "Montaria de batalha (mapas vermelhos e preto): 6.000 de vida, sobe em 4 s parado. Teclas 1–3: Investida, Pisotear e Aríete. Sem arma montado; 1 por grupo. Se a vida zerar, fica ferida até o conserto no Estábulo.",
            });
            Add(new ItemDef
            {
                Id = "mount_war_elephant", Name = "Elefante de Guerra", Kind = "mount", Slot = "mount", Tier = 6, Stack = false, Value = 90000,
                MountSpeed = 1.1f, Carry = 150f, MountHp = 10000, Model = "elephant", MountKind = "battle",
                MountUp = 6f, MountSeat = 2.4f, MountEye = 3.9f, Weight = 0f,
                MountSkills = new[] { "msk_sweep", "msk_banner", "msk_roar" },
                Desc = "Montaria de batalha (mapas vermelhos e preto): 10.000 de vida, sobe em 6 s parado. Teclas 1–3: Varrer, Estandarte de Guerra e Bramido. Sem arma montado; 1 por grupo. Se a vida zerar, fica ferida até o conserto no Estábulo.",
            });

            // The three calf ids registered here are the same ones HonorOpen holds back until
            // "montarias_t5" is in Systems.
            B("calf_buffalo", "Bezerro de Búfalo", "grown_buffalo", "Búfalo Adulto", "Búfalo", 5, 88, "wheat", 50, 0.73f, 1.26f, 1500, 5000,
              "baby_buffalo", "mount_buffalo", "Raro: cai do Búfalo de Pedra (rastreamento), vem do Mestre de Guerra ou nasce como cria.",
              new[] { Prey("plateau", false, 2), Prey("plateau", false, 3), Prey("plateau", false, 4) });
            B("calf_rhino", "Filhote de Rinoceronte", "grown_rhino", "Rinoceronte Adulto", "Rinoceronte", 5, 88, "pumpkin", 50, 0.73f, 1.26f, 2500, 8000,
              "baby_rhino", "mount_rhino", "Raro: cai do Rinoceronte Ancestral (caçada), vem do Mestre de Guerra ou nasce como cria.",
              new[] { Prey("steppe", true, 4) });
            // Array.Empty leaves DropMobs non-null but empty, so no mob id is listed for this
            // calf.
            B("calf_elephant", "Filhote de Elefante", "grown_elephant", "Elefante Adulto", "Elefante", 6, 110, "wheat", 80, 0.8f, 1.2f, 4000, 12000,
              "baby_elephant", "mount_elephant", "Vem do Mestre de Guerra ou nasce como cria (ainda não há elefante selvagem).",
              Array.Empty<string>());

            // Each object array alternates an item id with a count.
            R("estabulo", "mount_buffalo", 1, 8000, new object[] { "grown_buffalo", 1, "leather_t5", 24, "plank_t5", 16, "essence_t4", 4 });
            // grown_elephant is the first material for both the cargo elephant and the war
            // elephant, so one adult animal can go either way.
            R("estabulo", "mount_elephant", 1, 20000, new object[] { "grown_elephant", 1, "leather_t6", 30, "bar_t6", 20, "essence_t4", 8 });
            R("estabulo", "mount_rhino", 1, 25000, new object[] { "grown_rhino", 1, "leather_t5", 40, "bar_t5", 30, "essence_t4", 10, "hunt_trophy", 6 });
            R("estabulo", "mount_war_elephant", 1, 60000, new object[] { "grown_elephant", 1, "leather_t6", 60, "bar_t6", 40, "essence_t4", 16, "hunt_trophy", 10 });
            // Adds "montarias" to Systems. HonorOpen checks a different key, "montarias_t5".
            Systems.Add("montarias");
        }

        // ============================ Mão Secundária ============================

        public static OffhandType OffhandOf(ItemDef d)
            => d != null && d.Kind == "offhand" ? Offhands.FirstOrDefault(o => o.Id == d.Family) : null;

        /// <summary>Mestria que a mão secundária treina (armadura pesada T1..T4), ou nulo.</summary>
        public static string OffhandMastery(ItemDef d)
            => OffhandOf(d) is { } o ? "a_" + o.Armor : null;

        /// <summary>
        /// Reads Family directly instead of going through the Offhands table. An offhand with
        /// Family "shield" counts even if no OffhandType matches.
        /// </summary>
        public static bool IsShield(ItemDef d)
            => d != null && d.Kind == "offhand" && d.Family == "shield";

        /// <summary>Descrição dos bônus de um tipo de mão secundária em um nível.</summary>
        public static string OffhandText(OffhandType o, int t)
        {
            // Only bonuses that are present make it into the text. t indexes the per-tier arrays,
            // and BuildOffhand calls this with 1 to 4.
            var bits = new List<string>();
            // Base HP is scaled by the tier's gear factor and truncated to an int.
            if (o.HpBase > 0) bits.Add($"+{(int)(o.HpBase * Rules.GearHp[t])} de vida");
            // Block is stored as a multiplier and shown as the cut it makes: Block 0.7 passes 0.3
            // to Pct.
            if (o.Block > 0)  bits.Add($"bloqueio de -{Pct(1 - o.Block)} (se a arma bloqueia)");
            // Threat is shown only above 1, as the excess over 1.
            if (o.Threat > 1) bits.Add($"+{Pct(o.Threat - 1)} de ameaça");
            // Bônus do item de 2 mãos que substitui a mão secundária.
            if (o.Atk != null) bits.Add($"+{Pct(o.Atk[t] - 1)} velocidade de ataque");
            // Multipliers below 1 are shown as a cut of 1 − m and those above 1 as a gain of m −
            // 1. A Cd of 0.9 passes 0.1 to Pct.
            if (o.Cd != null) bits.Add($"-{Pct(1 - o.Cd[t])} recarga");
            if (o.Magic != null) bits.Add($"+{Pct(o.Magic[t] - 1)} dano de magia e cura");
            if (o.Cast != null) bits.Add($"-{Pct(1 - o.Cast[t])} tempo de conjuração");
            if (o.Dmg != null) bits.Add($"+{Pct(o.Dmg[t] - 1)} dano");
            if (o.Leech != null) bits.Add($"{Pct(o.Leech[t])} de roubo de vida");
            if (o.Heal != null) bits.Add($"+{Pct(o.Heal[t] - 1)} cura feita e recebida");
            // Ooc is divided by 100 before Pct, so an Ooc of 2 passes 0.02.
            if (o.Ooc != null) bits.Add($"+{Pct(o.Ooc[t] / 100f)}/s de vida fora de combate");
            // With no bonus at all, the result is an empty string.
            return string.Join(", ", bits);
        }

        /// <summary>Descrição curta da mão de uma arma (Armaria): uma ou duas mãos e o bônus de duas mãos.</summary>
        public static string HandsText(WeaponFamily w, int tier)
            => w == null ? ""
                : w.Hands == 1 ? "Uma mão (aceita mão secundária)"
                : $"Duas mãos (+{Pct(Rules.TwoHandDmg[Math.Clamp(tier, 1, 4)])} de dano)";

        /// <summary>
        /// Creates four tiers of every offhand type, each with an item and a recipe at the
        /// "armaria".
        /// </summary>
        [GameBuild(Order = 10)]
        static void BuildOffhand()
        {
            foreach (var o in Offhands)
                for (int t = 1; t <= 4; t++)
                {
                    // A type with Id "shield" yields ids "oh_shield_t1" to "oh_shield_t4", and
                    // their Family "shield" is what IsShield tests.
                    string id = "oh_" + o.Id + "_t" + t;
                    // Worked example: T3 of a faction type needs 1 + 1 = 2 essence. T2 without a
                    // faction needs 0.
                    int ess = (t == 4 ? 2 : t == 3 ? 1 : 0) + (o.Faction == 0 ? 0 : 1);   // T1/T2: 0; T3: 1; T4: 2; casa: +1
                    // Value counts the 8 refined units (4 + 4 materials) plus the essence. Missing
                    // bonus arrays default to a neutral 1, or 0 for Leech and RegenOoc. A Threat
                    // of 0 or less is stored as 1. Heal fills both HealMul and OhHealOut.
                    Add(new ItemDef
                    {
                        Id = id, Name = o.Name + " " + TierAdj[t], Kind = "offhand", Family = o.Id, Slot = "offhand",
                        Tier = t, Faction = o.Faction, Stack = false, Weight = 1.5f,
                        Value = 8 * Rules.RefinedValue[t] + ess * Rules.EssenceValue[t],
                        OhHp = o.HpBase, Hp = (int)(o.HpBase * Rules.GearHp[t]),
                        OhBlock = o.Block, OhThreat = o.Threat > 0 ? o.Threat : 1f,
                        OhAtk = o.Atk != null ? o.Atk[t] : 1f, CdMul = o.Cd != null ? o.Cd[t] : 1f,
                        OhMagic = o.Magic != null ? o.Magic[t] : 1f, OhCast = o.Cast != null ? o.Cast[t] : 1f,
                        DmgMul = o.Dmg != null ? o.Dmg[t] : 1f, Leech = o.Leech != null ? o.Leech[t] : 0f,
                        HealMul = o.Heal != null ? o.Heal[t] : 1f, OhHealOut = o.Heal != null ? o.Heal[t] : 1f,
                        RegenOoc = o.Ooc != null ? o.Ooc[t] : 0f,
                        Desc = OffhandText(o, t) + ". Mão secundária: só com arma de uma mão."
                            + (o.Faction != 0 ? $" Exclusiva da {Fac.Short(o.Faction)}." : ""),
                    });
                    // Materials are 4 of each input suffixed with the tier, such as o.In1 + "_t2"
                    // at T2.
                    var mats = new List<object> { o.In1 + "_t" + t, 4, o.In2 + "_t" + t, 4 };
                    // The essence pair is added only when ess is above zero, so T1 and T2 types
                    // without a faction list two materials.
                    if (ess > 0) { mats.Add("essence_t" + t); mats.Add(ess); }
                    R("armaria", id, 1, Rules.CraftFee(8 * Rules.RefinedValue[t], t), mats.ToArray());
                    // The recipe gets the same Faction as the item it makes.
                    Recipes[id].Faction = o.Faction;
                }

            // 1C e 3B exigem mão secundária pelo desenho.
            foreach (var sid in new[] { "sword_1c", "sword_3b" })
                if (Skills.TryGetValue(sid, out var sd) && !sd.NeedShield)
                {
                    // The NeedShield check means a second run of this build does not append the
                    // sentence to Desc again.
                    sd.NeedShield = true;
                    sd.Desc += " Exige um Escudo na mão secundária.";
                }
        }

        // ---------------------------- Pesca e tipos de peixe ----------------------------

        public static FishDef FishOf(string itemId)
            => Fish.FirstOrDefault(f => f.Id == itemId);

        /// <summary>
        /// Unknown water kinds are returned unchanged.
        /// </summary>
        public static string WaterName(string kind)
            => kind switch { "sea" => "mar", "lake" => "lago", "swamp" => "pântano", _ => kind };

        /// <summary>A água em que um ponto está, ou nulo em terra firme.</summary>
        public static WaterArea WaterAt(ZoneDef z, float x, float zz)
            => z?.Water.FirstOrDefault(w => w.Has(x, zz));

        /// <summary>Os peixes comuns da água até o T dado, do mais forte ao mais fraco.</summary>
        public static List<FishDef> FishIn(string water, int maxTier)
            => Fish.Where(f => !f.Rare && f.Water == water && f.Tier <= maxTier)
                   .OrderByDescending(f => f.Tier).ToList();

        /// <summary>O peixe raro da água, ou nulo se ela não tem.</summary>
        public static FishDef RareFish(string water) => Fish.FirstOrDefault(f => f.Rare && f.Water == water);

        /// <summary>Sorteia o peixe da vez: o mais forte quase sempre, o seguinte de vez em quando.</summary>
        public static FishDef PickFish(string water, int areaTier, int mastery, double r01)
        {
            // The tier is capped by both the area and the mastery. An area of T5 with mastery that
            // allows T3 draws from fish up to T3.
            var ok = FishIn(water, Math.Min(areaTier, Rules.MaxGatherTier(mastery)));
            // No fish for this water at that tier gives null.
            if (ok.Count == 0) return null;
            // The list is strongest-first. A roll below FishTopShare takes ok[0], and any other
            // roll takes ok[1] when there is one. With a single fish, the roll is ignored.
            return ok.Count > 1 && !(r01 < Rules.FishTopShare) ? ok[1] : ok[0];
        }

        /// <summary>Mestria que treina numa água (a do peixe mais fraco dela).</summary>
        public static int FishMastery(string water, int areaTier)
        {
            // Unlike PickFish, this ignores the player's mastery and uses only the area tier.
            var ok = FishIn(water, areaTier);
            // ok[^1] is the last, and so weakest, fish of the descending list. Its tier indexes
            // GatherMastery. With no fish the result is 0.
            return ok.Count == 0 ? 0 : Rules.GatherMastery[ok[^1].Tier];
        }

        /// <summary>Indice da melhor vara de pesca solta na mochila, ou -1.</summary>
        public static int BestRod(List<ItemStack> inv)
        {
            // bestTier starts at 0, so a rod of tier 0 is never chosen.
            int best = -1, bestTier = 0;
            for (int i = 0; i < inv.Count; i++)
            {
                var d = Item(inv[i].Id);
                // Only items of Kind "rod" with D above zero count. The strict comparison keeps
                // the first rod when two share a tier.
                if (d != null && d.Kind == "rod" && inv[i].D > 0 && d.Tier > bestTier) { bestTier = d.Tier; best = i; }
            }
            return best;
        }

        /// <summary>Nível do rastreador na zona: 0 se não dá para rastrear, senão o T da criatura mais forte de lá (1..4).</summary>
        public static int TrackTier(ZoneDef z)
        {
            // Only zones of Kind "open" can be tracked, and a null zone also gives 0.
            if (z == null || z.Kind != "open") return 0;
            int tier = z.Tier;
            foreach (var c in z.Camps)
                if (Mobs.TryGetValue(c.Mob, out var m) && m.Prey == "" && m.Tier > tier) tier = m.Tier;
            // A zone of tier 0 with no camps gives 1, and a zone of tier 6 gives 4.
            return Math.Clamp(tier, 1, 4);
        }

        /// <summary>Família de caça de um bioma, ou nulo.</summary>
        public static PreyFamily FamilyOf(string biome)
            => PreyFamilies.FirstOrDefault(f => Array.IndexOf(f.Biomes, biome) >= 0);

        /// <summary>
        /// Returns the first family with that id, or null.
        /// </summary>
        public static PreyFamily Family(string id)
            => PreyFamilies.FirstOrDefault(f => f.Id == id);

        /// <summary>Id de um item de presa: a caçada (hidden_) ou o raro (rare_), no T da criatura.</summary>
        public static string PreyId(PreyFamily f, int tier, bool hunt)
            => (hunt ? "hidden_" : "rare_") + f.Id + "_t" + tier;

        /// <summary>Chão onde uma presa livre pode andar: longe da borda, da água, dos pontos de surgimento, dos portais e dos acampamentos.</summary>
        public static bool TrailGround(ZoneDef z, float x, float zz)
        {
            // Keeps 45 units away from the map edge. A zone of Size 400 allows |x| and |z| up to
            // 155.
            float edge = z.Size / 2 - 45;
            if (Math.Abs(x) > edge || Math.Abs(zz) > edge || WaterAt(z, x, zz) != null) return false;
            // Circular water gets an extra 4-unit margin beyond its radius. All tests compare
            // squared distances, so no square root is taken.
            foreach (var w in z.Water)
                if (w.Circle && Dist2(x, zz, w.X, w.Z) < (w.R + 4) * (w.R + 4)) return false;
            // 3600 is 60 squared. The second spawn is tested only when it is not at the origin,
            // which stands for "no second spawn".
            if (Dist2(x, zz, z.SpawnX, z.SpawnZ) < 3600
                || ((z.SpawnX2 != 0 || z.SpawnZ2 != 0) && Dist2(x, zz, z.SpawnX2, z.SpawnZ2) < 3600)) return false;
            // 1600 is 40 squared.
            foreach (var p in z.Portals) if (Dist2(x, zz, p.X, p.Z) < 1600) return false;
            // Sites get a margin of 14 beyond their radius.
            foreach (var s in z.Sites) if (Dist2(x, zz, s.X, s.Z) < (s.R + 14) * (s.R + 14)) return false;
            // Only camps with an empty Site are tested, with a margin of 6.
            foreach (var c in z.Camps) if (c.Site == "" && Dist2(x, zz, c.X, c.Z) < (c.R + 6) * (c.R + 6)) return false;
            return true;
        }

        /// <summary>
        /// Squared distance, compared against squared thresholds.
        /// </summary>
        private static float Dist2(float ax, float az, float bx, float bz) => (ax - bx) * (ax - bx) + (az - bz) * (az - bz);

        /// <summary>Cerca a zona com faixas de mar além da borda: o T do sul abaixo de <paramref name="split"/>, o do norte acima.</summary>
        private static void SeaRing(ZoneDef z, string kind, int tierSouth, int tierNorth, float split)
        {
            // Local helper that appends one rectangle of water of this kind and tier to the zone.
            void Water(int tier, float x0, float z0, float x1, float z1)
                => z.Water.Add(new WaterArea { Kind = kind, Tier = tier, X0 = x0, Z0 = z0, X1 = x1, Z1 = z1 });
            // outer reaches LakeX past the half size, and border sits WaterEdge inside it, so each
            // strip overlaps the playable edge.
            float outer = z.Size / 2 + LakeX, border = z.Size / 2 - Rules.WaterEdge;
            Water(tierSouth, -outer, -outer, outer, -border);       // faixa sul
            Water(tierNorth, -outer, border, outer, outer);         // faixa norte
            // The side strips span only −border to border, leaving the corners to the south and
            // north strips. split decides which tier each half gets.
            Water(tierSouth, -outer, -border, -border, split);      // oeste, metade sul
            Water(tierNorth, -outer, split, -border, border);       // oeste, metade norte
            Water(tierSouth, border, -border, outer, split);        // leste, metade sul
            Water(tierNorth, border, split, outer, border);         // leste, metade norte
        }

        /// <summary>
        /// Appends a fishing school with its water kind, tier and position.
        /// </summary>
        private static void School(ZoneDef z, string water, int tier, float x, float zz)
            => z.Schools.Add(new SchoolDef { Water = water, Tier = tier, X = x, Z = zz });
    }
}
