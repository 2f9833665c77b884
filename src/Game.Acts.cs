/*
 * Registers loot materials, runic artifacts, treasure maps, reworked mob drop tables, black-market
 * NPCs and a set of buffs and alternative weapon skills into the shared static game tables.
 * BuildSaque reads Weapons, Recipes, Zones and Mobs and the base weapon items, and derives new
 * items and recipes from them, so whatever those tables lack here is silently skipped. Artifacts
 * are gathered into a list first, and that list drives the per-tier piece, weapon and recipe
 * generation that follows. BlackNpc places one NPC per city from the city plan. BuildOptionsOnda1
 * registers buffs before the skills that refer to them by string id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public static partial class GameData
    {
        /// <summary>
        /// Builds the loot and artifact layer of the data. Every table written here is keyed by
        /// generated ids such as "artfrag_t3" or "w_bow_t2", so those id patterns must stay in step
        /// with the lookups elsewhere in this method.
        /// </summary>
        [GameBuild(Order = 10)]
        private static void BuildSaque()
        {
            // Both lists are appended to further down, so clearing them first keeps a second run
            // of this builder from doubling their entries.
            Artifacts.Clear();
            TreasureZones.Clear();
            // Tiers run 1 to 4 and the three rune kinds run k = 0 to 2, so RuneNames[k] is indexed
            // by tier and needs slot 4. Value uses EnchantMatRunes[k + 1], which means that table
            // is read at enchant levels 1 to 3. The description gives kind 0 as going to .1, kind
            // 1 as .1 to .2 and kind 2 as .2 to .3.
            for (int t = 1; t <= 4; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    Add(new ItemDef
                    {
                        Id = RuneKinds[k] + "_t" + t,
                        Name = RuneNames[k][t],
                        Kind = "mat",
                        Family = RuneKinds[k],
                        Tier = t,
                        Value = Rules.EssenceValue[t] * Rules.EnchantMatRunes[k + 1],
                        Weight = 0.05f,
                        Desc = "Encanta equipamento T" + t + (k == 0 ? " para .1." : k == 1 ? " de .1 para .2." : " de .2 para .3.") + " Solta por elites, chefes, masmorras e baús."
                    });
                }
                // Fragments exist only from tier 2 up. This matches the drop rule further down,
                // where a mob of tier below 2 never gets an artfrag entry.
                if (t >= 2)
                {
                    Add(new ItemDef
                    {
                        Id = "artfrag_t" + t,
                        Name = "Fragmento de Artefato " + TierAdj[t],
                        Kind = "mat",
                        Family = "artfrag",
                        Tier = t,
                        Value = Rules.FragValue[t],
                        Weight = 0.1f,
                        Desc = "Solto por chefes e masmorras. Na Forja, " + Rules.ArtMeldFrags + " fragmentos viram uma Peça de Artefato T" + t + " sorteada (" + Rules.ArtMeldPick + " para escolher a peça)."
                    });
                }
            }
            // These two buffs are registered before the artifact skills because the Aurora and
            // Phoenix skills below name "art_aegis" and "art_rebirth" by string.
            Buff("art_aegis", "Égide da Aurora (escudo de 15% da vida)", 5, b => b.Shield = 0.15f);
            Buff("art_rebirth", "Renascer (+5% de vida por segundo)", 4, b => b.RegenPct = 5f);
            // Local helper. It drops the artifact entirely when the base family is unknown, has no
            // skills, or has fewer than three. It also copies the family's faction, and it passes
            // the skill through ArtSk together with the base family.
            void A(string id, string name, string baseFam, string piece, SkillDef sk)
            {
                if (!Weapons.TryGetValue(baseFam, out WeaponFamily wf) || wf.Skills == null || wf.Skills.Length < 3) return;
                Artifacts.Add(new ArtDef { Id = id, Name = name, Base = baseFam, Piece = piece, Faction = wf.Faction, Skill = ArtSk(baseFam, sk) });
            }
            // In each S call the second number matches the percentage in the hand-written
            // description: 1.6f here is the 160%. The text is a literal, so it must be edited by
            // hand whenever a number changes.
            A("kraken", "Pistola do Kraken", "pistol", "Olho do Kraken",
                S("Tinta do Kraken", "ground", 16f, 1.6f, 22f, 6, "fx_smoke",
                    "Nuvem de tinta no ponto mirado: 160% em 6 m e silencia por 2s (sem habilidades).", "silence", null, 0, 0, 0, 0.9f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null));
            A("almirante", "Mosquete do Almirante Fantasma", "rifle", "Insígnia do Almirante",
                S("Tiro Espectral", "line", 14f, 2.0f, 60, 0, "fx_hit_big",
                    "Bala fantasma que atravessa todos em linha reta: 200% e marca (+15% de dano sofrido por 5s).", "mark", null, 0, 1.8f, 0, 0.8f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null));
            A("fogogrego", "Bombas de Fogo-Grego", "bomb", "Mecha de Fogo-Grego",
                S("Fogo-Grego", "field", 12f, 0.6f, 24f, 5, "fx_explosion",
                    "Frasco que incendeia o chão no ponto mirado por 4s: 60% ao cair e 20% a cada meio segundo em 5 m, com queimadura.", "burn", null, 0, 0, 0, 0.7f, "burn", null, 0, 0, false, 4f, 0.5f, 0.2f, 0, 0, null));
            A("luacheia", "Arco da Lua Cheia", "bow", "Corda da Lua Cheia",
                S("Flecha Lunar", "bolt", 12f, 2.6f, 55, 0, "fx_arrow_hit",
                    "Flecha de luar no primeiro inimigo do caminho: 260% e marca (+15% de dano sofrido por 5s).", "mark", null, 0, 1.6f, 0, 0.7f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null));
            A("aurora", "Lâmina da Aurora", "sword", "Punho da Aurora",
                S("Égide", "self", 16f, 0f, 0, 8, "fx_shield",
                    "Você e os aliados a até 8 m ganham um escudo de 15% da vida máxima por 5s.", null, null, 0, 0, 0, 0.5f, null, "art_aegis", 0, 0, false, 0, 0, 0, 0, 0, null));
            A("fenix", "Cajado da Fênix", "staff", "Pena da Fênix",
                S("Renascer", "self", 18f, 1.5f, 0, 6, "fx_nova",
                    "Explosão de chamas em volta: 150% em 6 m com queimadura, e você recupera 5% da vida por segundo durante 4s.", "burn", "art_rebirth", 0, 0, 0, 0.6f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null));
            // Pieces and weapons are made for tiers 2 to 4 only, which are the same tiers that
            // have fragments.
            for (int t = 2; t <= 4; t++)
            {
                foreach (var a in Artifacts)
                {
                    // Indexing directly cannot miss here, because A only added artifacts whose
                    // base family was found in Weapons.
                    var fam = Weapons[a.Base];
                    var baseWp = Item("w_" + a.Base + "_t" + t);
                    // When there is no base weapon item for this family and tier, that tier gets
                    // neither a piece nor an artifact weapon.
                    if (baseWp == null) continue;
                    // A piece is priced as the fragments melded into it. For example, with
                    // ArtMeldFrags = 5 and FragValue[t] = 20, meld is 100. The weapon below then
                    // costs the base weapon's value plus that 100.
                    int meld = Rules.ArtMeldFrags * Rules.FragValue[t];
                    Add(new ItemDef
                    {
                        Id = ArtPieceId(a, t),
                        Name = a.Piece + " T" + t,
                        Kind = "mat",
                        Family = "artpiece",
                        ArtId = a.Id,
                        Tier = t,
                        Faction = a.Faction,
                        Value = meld,
                        Weight = 0.5f,
                        Desc = "Peça de Artefato. Com ela e os materiais de " + fam.Name + ", a Forja fabrica " + a.Name + " T" + t + ". Fundida com Fragmentos de Artefato."
                    });
                    // The weapon id is computed once because it serves as the item id, the recipe
                    // id and the recipe output.
                    var wid = ArtWeaponId(a, t);
                    Add(new ItemDef
                    {
                        Id = wid,
                        Name = a.Name + " T" + t,
                        Kind = "weapon",
                        Family = a.Base,
                        Slot = "weapon",
                        Tier = t,
                        Faction = a.Faction,
                        Stack = false,
                        Weight = baseWp.Weight,
                        Value = baseWp.Value + meld,
                        Artifact = 1,
                        ArtId = a.Id,
                        ArtSkill = a.Skill,
                        Desc = "Artefato Rúnico (+" + Rules.ArtifactPower[1] + " de Poder). " + fam.Name + " com a tecla 3 trocada: " + a.Skill.Name + " — " + a.Skill.Desc + " Usa a maestria de " + fam.Name + " e tem especialização própria."
                    });
                    // The artifact recipe copies the base weapon's station, silver, faction input
                    // and every ingredient as new Ingredient objects, then adds one piece of the
                    // same tier. If the base weapon has no recipe, the artifact weapon item still
                    // exists but nothing crafts it.
                    if (Recipes.TryGetValue("w_" + a.Base + "_t" + t, out RecipeDef r))
                    {
                        var ar = new RecipeDef { Id = wid, Station = r.Station, Out = wid, Count = 1, Silver = r.Silver, Faction = a.Faction };
                        foreach (var ing in r.In) ar.In.Add(new Ingredient(ing.Id, ing.N));
                        ar.In.Add(new Ingredient(ArtPieceId(a, t), 1));
                        // Assigning by key replaces any earlier recipe with this id instead of
                        // throwing on a rerun.
                        Recipes[ar.Id] = ar;
                    }
                }
            }
            // Only zones of kind "open" get a treasure map and are listed in TreasureZones.
            foreach (var z in Zones.Values)
            {
                if (z.Kind != "open") continue;
                TreasureZones.Add(z.Id);
                // The map's tier comes from TreasureTier and sets its value at 40 times that
                // tier's mob silver. For example, a MobSilver of 10 gives a value of 400.
                int tt = TreasureTier(z);
                Add(new ItemDef
                {
                    Id = TreasureMapId(z.Id),
                    Name = "Mapa do Tesouro: " + z.Name,
                    Kind = "tmap",
                    Family = "tmap",
                    Zone = z.Id,
                    Tier = tt,
                    Value = 40 * Rules.MobSilver[tt],
                    Weight = 0.1f,
                    Desc = "Leia em " + z.Name + " para marcar no mapa a região de um tesouro enterrado. Ache o X, cave e enfrente os guardiões. Um tesouro por vez."
                });
            }
            // Ordinal sorting gives the same order on every machine, whatever order the zone
            // dictionary happens to enumerate in.
            TreasureZones.Sort(StringComparer.Ordinal);
            // The set compares lists by reference, so mobs that share one loot list instance are
            // rewritten only once. The first such mob reached decides the rank and tier used for
            // all of them.
            var done = new HashSet<List<LootEntry>>();
            foreach (var m in Mobs.Values)
            {
                // Titans and mobs without loot keep their tables untouched.
                if (m.Titan || m.Loot == null || !done.Add(m.Loot)) continue;
                // Only tables that already drop essence are reworked, and only the first essence
                // entry is adjusted.
                var il = m.Loot.Find(l => l.Id.StartsWith("essence_t", StringComparison.Ordinal));
                if (il == null) continue;
                // Clamping keeps the rule-table indices in range. A rank of 5 is treated as 2, the
                // boss values, and a tier of 0 as 1.
                int rk = Math.Clamp(m.Rank, 0, 2), tt = Math.Clamp(m.Tier, 1, 4);
                // The "dg_" id prefix is what separates dungeon mobs from world mobs for the
                // fragment chance.
                bool dg = m.Id.StartsWith("dg_", StringComparison.Ordinal);
                // Chance and Max can only go down here, never up. A chance of 0.5 against a cap of
                // 0.3 becomes 0.3, while 0.2 stays 0.2. Min is forced to 1.
                il.Chance = Math.Min(il.Chance, Rules.EssenceChanceNew[rk]);
                il.Min = 1;
                il.Max = Math.Min(il.Max, Rules.EssenceMaxNew[rk]);
                // Earlier rune, soul, relic and fragment entries are removed so that the fresh
                // entries added next are the only ones, even if the list already carried them.
                m.Loot.RemoveAll(l => l.Id.StartsWith("rune_t", StringComparison.Ordinal)
                    || l.Id.StartsWith("soul_t", StringComparison.Ordinal)
                    || l.Id.StartsWith("relic_t", StringComparison.Ordinal)
                    || l.Id.StartsWith("artfrag_t", StringComparison.Ordinal));
                // The three material drops use the mob's clamped tier in their ids and the clamped
                // rank for their chances and counts.
                m.Loot.Add(new LootEntry { Id = "rune_t" + tt, Chance = Rules.RuneChance[rk], Min = Rules.RuneMin[rk], Max = Rules.RuneMax[rk] });
                m.Loot.Add(new LootEntry { Id = "soul_t" + tt, Chance = Rules.SoulChance[rk], Min = 1, Max = Rules.SoulMax[rk] });
                m.Loot.Add(new LootEntry { Id = "relic_t" + tt, Chance = Rules.RelicChance[rk], Min = 1, Max = 1 });
                // Fragment chance by case: tier below 2 gets nothing. Rank 2 gets the dungeon or
                // the world boss chance. Rank 1 gets a chance only in a dungeon. For example, a
                // rank-1 "dg_" mob at tier 3 gets an artfrag_t3 entry at FragEliteDungeon, while
                // the same elite in the open world gets no entry.
                float fr = tt < 2 ? 0f : rk == 2 ? (dg ? Rules.FragBossDungeon : Rules.FragBossWorld) : rk == 1 && dg ? Rules.FragEliteDungeon : 0f;
                if (fr > 0f) m.Loot.Add(new LootEntry { Id = "artfrag_t" + tt, Chance = fr, Min = 1, Max = 1 });
            }
            // One contraband NPC is placed in each of these two cities, with its display name and
            // model.
            BlackNpc("porto", "Corvo-Mudo — Contrabandista", "pir_7");
            BlackNpc("elarion", "Sombra-de-Salgueiro — Contrabandista", "elf_rogue");
        }
        /// <summary>
        /// Removing every NPC with BlackRole first means a rerun leaves at most one. If the city
        /// plan has no spot for the role, the city ends up with none, because the removal has
        /// already happened. An unknown city is left untouched.
        /// </summary>
        private static void BlackNpc(string city, string name, string model)
        {
            if (!Zones.TryGetValue(city, out var z)) return;
            z.Npcs.RemoveAll(n => n.Role == BlackRole);
            // The pattern binds the lookup result to sp and tests it for null in one expression,
            // and sp stays usable on the next line.
            if (CityPlan.Find(city, BlackRole) is var sp && sp == null) return;
            z.Npcs.Add(new NpcDef { Id = city + "_mercado_negro", Name = name, Role = BlackRole, Model = model, X = sp.X, Y = sp.Y, Z = sp.Z, Yaw = sp.Yaw });
        }
        /// <summary>
        /// Registers status buffs, then alternative skills through O with a weapon family, a
        /// number, a letter and an S definition, plus an optional lambda that sets extra fields on
        /// the result. The entries whose number is 4 are the ones described as ULTIMATE.
        /// </summary>
        private static void BuildOptionsOnda1()
        {
            // Multipliers are written as 1 minus the reduction or 1 plus the bonus. HealMul 0.5 is
            // -50% healing, and TakenMul 0.55 for "wall" is -45% damage taken.
            Buff("wound", "Ferida Aberta (-50% de cura recebida)", 6, b => b.HealMul = 0.5f);
            Buff("weaken", "Enfraquecido (-20% de dano causado)", 4, b => b.DmgMul = 0.8f);
            Buff("poison", "Envenenado", 5, b => b.Dot = 0.2f);
            Buff("quick15", "Ritmo de Combate (+15% de velocidade de ataque)", 4, b => b.AtkMul = 1.15f);
            Buff("bloodrush", "Sede de Sangue (+35% de velocidade, +25% de velocidade de ataque, 25% de roubo de vida)", 6, b => { b.SpeedMul = 1.35f; b.AtkMul = 1.25f; b.Leech = 0.25f; });
            Buff("adrenaline", "Adrenalina (+25% de velocidade de ataque, +15% de dano)", 5, b => { b.AtkMul = 1.25f; b.DmgMul = 1.15f; });
            Buff("tonic", "Tônico (cura 4%/s)", 6, b => b.RegenPct = 4f);
            Buff("shield20", "Pele de Sombras (escudo de 12% da vida)", 4, b => b.Shield = 0.12f);
            Buff("wall", "Muralha de Escudos (-45% de dano sofrido)", 6, b => b.TakenMul = 0.55f);
            Buff("icearmor", "Armadura de Gelo (-20% de dano sofrido)", 4, b => b.TakenMul = 0.80f);

            // The trailing 3 and "frostbite_stun" line up with the description's freeze on the
            // third consecutive hit on the same target.
            O("frost", 1, 'b', S("Mordida do Gelo", "bolt", 2.5f, 1.7f, 40, 0, "fx_magic_hit",
                "Projétil rápido de gelo: 170% no primeiro inimigo do caminho; o terceiro acerto seguido no mesmo alvo o congela por 1,2s.",
                "frostbite", null, 0, 1.6f, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 3, "frostbite_stun"), null);
            O("frost", 3, 'b', S("Armadura de Gelo", "self", 22f, 0, 0, 0, "fx_shield",
                "Placas de gelo cobrem você: recebe 20% menos dano por 4s.", null, "icearmor", 0, 0, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            O("bow", 1, 'b', S("Tiro Múltiplo", "cone", 5f, 2.1f, 20f, 0, "fx_arrow_hit",
                "Três flechas em leque: 210% em todos os inimigos num leque de 35° até 20 m.", null, null, 35f, 0, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            O("bow", 1, 'c', S("Flecha Envenenada", "bolt", 6f, 1.9f, 45, 0, "fx_arrow_hit",
                "Flecha num alvo só: 190% no primeiro inimigo do caminho e veneno (20% por segundo, 5s).", "poison", null, 0, 1.6f, 0, 0.6f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            // The lambda sets Step to 7, which is the 7 m backward jump in the description. S
            // itself takes no step distance.
            O("bow", 2, 'b', S("Tiro Gélido", "backstep", 10f, 2.0f, 20f, 0, "fx_arrow_hit",
                "Salta 7 m para trás soltando uma flecha de gelo: 200% num leque de 30° até 20 m, lentidão de 40% por 3s, e você ignora quase todo o dano por um instante.", "chill", "dodge", 30f, 0, 0, 0, null, null, 0, 0, false, 0, 0, 0, 0, 0, null),
                t => t.Step = 7f);
            O("bow", 4, 'b', S("Flecha Mágica", "line", 60f, 4.8f, 60, 0, "fx_arrow_hit",
                "ULTIMATE — uma flecha enorme que atravessa tudo: 480% em todos os inimigos numa linha de 60 m.", null, null, 0, 2.5f, 0, 1.3f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            // A 360 arc makes the cone a full circle, and 0.3f lines up with the 30% of damage
            // returned as life.
            O("axes", 1, 'c', S("Giro Dilacerante", "cone", 6f, 5.0f, 4.5f, 0, "fx_slash",
                "Giro completo com os dois machados: 500% em todos a 4,5 m e sangramento (25% por segundo, 4s); 30% do dano volta como vida.",
                "bleed", null, 360, 0, 0, 0.5f, null, null, 0, 0.3f, false, 0, 0, 0, 0, 0, null), null);
            O("axes", 2, 'b', S("Salto do Predador", "leap", 11f, 5.3f, 11f, 3.5f, "fx_nova",
                "Salta até o ponto mirado (até 11 m): 530% em 3,5 m e lentidão de 40% por 3s; 30% do dano volta como vida.", "hamstring", null, 0, 0, 0, 0.5f, null, null, 0, 0.3f, false, 0, 0, 0, 0, 0, null), null);
            O("axes", 2, 'c', S("Laço de Corrente", "hook", 13f, 6.5f, 16, 0, "fx_sword_hit",
                "Machado preso a uma corrente: o primeiro inimigo atingido (até 16 m) é puxado até você, sofre 650% e fica 40% mais lento por 3s (sem atordoar); 40% do dano volta como vida.",
                "hamstring", null, 0, 0, 0, 0.6f, null, null, 0, 0.4f, false, 0, 0, 0, 0, 0, null), null);
            O("axes", 3, 'b', S("Sede de Sangue", "self", 16f, 0, 0, 0, "fx_buff",
                "Por 6s: +35% de velocidade de movimento, ataques 25% mais rápidos e 25% do dano volta como vida.",
                null, "bloodrush", 0, 0f, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            // Each skill whose description says it taunts sets Taunt through the lambda, because S
            // has no taunt argument.
            O("boardaxe", 1, 'b', S("Machadada Brutal", "cone", 6f, 2.6f, 4.8f, 0, "fx_slash",
                "Golpe estreito e mais forte: 260% num leque de 60° e ferida aberta (o alvo recebe 50% menos cura por 6s). Provoca os monstros.",
                "wound", null, 60f, 0, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), t => t.Taunt = true);
            O("boardaxe", 1, 'c', S("Quebra-Guarda", "line", 7f, 2.3f, 6f, 0, "fx_slash",
                "Estocada com o machado numa linha de 6 m: 230% e os alvos sofrem 15% mais dano por 5s. Provoca os monstros.",
                "mark", null, 0, 1.6f, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), t => t.Taunt = true);
            // PullSelf reverses the hook so the caster travels to the target. The other hooks,
            // such as Laço de Corrente and Arrastão, pull the target in instead.
            O("boardaxe", 2, 'b', S("Abordar!", "hook", 10f, 2.6f, 22, 0, "fx_sword_hit",
                "O gancho prende no primeiro inimigo atingido (até 22 m) e puxa VOCÊ até ele: 260% e lentidão de 40% por 3s no alvo.",
                "hamstring", null, 0, 0, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), t => t.PullSelf = true);
            O("boardaxe", 2, 'c', S("Grito do Contramestre", "self", 8f, 1.2f, 0, 7f, "fx_nova",
                "Grito em volta (7 m): 120%, provoca os monstros e os inimigos causam 20% menos dano por 4s.",
                "weaken", null, 0, 0, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), t => t.Taunt = true);
            O("boardaxe", 2, 'd', S("Arrastão", "hook", 14f, 1.8f, 16, 0, "fx_sword_hit",
                "Puxa o primeiro inimigo atingido (até 16 m) até você: 180%, silêncio de 2s (interrompe a conjuração) e ferida aberta (50% menos cura por 6s). Não atordoa.", "silence", null, 0, 0, 0, 0.6f, "wound", null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            O("boardaxe", 3, 'b', S("Carga do Abordador", "dash", 14f, 1.5f, 12, 0, "fx_dust",
                "Avança até 12 m: o primeiro inimigo do caminho sofre 150% e fica atordoado por 0,5s.", "stun05", null, 0, 1.6f, 0, 0f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            // For "proj" skills the fourth number matches the burst radius at the aimed point,
            // here 4 m.
            O("flask", 1, 'b', S("Frasco Corrosivo", "proj", 6f, 0.40f, 24, 4, "fx_smoke",
                "Frasco de ácido que estoura no ponto mirado: 40% em 4 m e decomposição (22% por segundo, 5s).", "decay", null, 0, 0, 0, 0.6f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            // This heal sets the damage share to zero and carries the ally buff "tonic" in the
            // later buff argument instead of the self-buff slot.
            O("flask", 1, 'c', S("Tônico Lento", "proj", 8f, 0f, 24, 5, "fx_heal",
                "Frasco que estoura no ponto mirado: aliados em 5 m curam 4% da vida máxima por segundo por 6s (em você, 30% disso).",
                null, null, 0, 0, 0, 0.6f, null, "tonic", 0, 0, false, 0, 0, 0, 0, 0, null), null);
            O("flask", 2, 'b', S("Clorofórmio", "proj", 16f, 0.70f, 24, 4, "fx_smoke",
                "Frasco que cala os inimigos em 4 m do ponto mirado: 70% e silêncio de 2s (interrompe a conjuração).",
                "silence", null, 0, 0f, 0, 0.7f, null, null, 0, 0, false, 0f, 0f, 0f, 0f, 0, null), null);
            O("flask", 2, 'c', S("Injeção de Adrenalina", "proj", 18f, 0f, 24, 5, "fx_buff",
                "Aliados em 5 m do ponto mirado atacam 25% mais rápido e causam +15% de dano por 5s.", null, null, 0, 0, 0, 0.6f, null, "adrenaline", 0, 0, false, 0, 0, 0, 0, 0, null), null);
            // For field skills the later trio gives duration, tick interval and damage per tick: 6
            // s, every 1 s, 11% each. Compare Fogo-Grego's 4 s, 0.5 s and 20%.
            O("flask", 2, 'd', S("Vidro Moído", "field", 14f, 0.11f, 24, 5, "fx_smoke",
                "Espalha cacos no ponto mirado (5 m) por 6s: 11% ao cair e 11% por segundo em quem ficar, com lentidão de 40%.",
                "hamstring", null, 0, 0, 0, 0.7f, "hamstring", null, 0, 0, false, 6f, 1f, 0.11f, 0, 0, null), null);
            // The single true flag in this file's S calls pairs with the description's removal of
            // your own negative effects.
            O("flask", 3, 'b', S("Bandagem de Emergência", "self", 20f, 0f, 0, 0, "fx_heal",
                "Remove os seus efeitos negativos e cria um escudo de 15% da vida por 4s.", null,
                "shield15", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, true, 0f, 0f, 0f, 0f, 0, null), null);
            // The impact multiplier is 0, so all of this ultimate's damage comes from the field
            // ticks at 35% per second over 8 s.
            O("flask", 4, 'b', S("Grande Peste", "field", 60f, 0.0f, 24, 8, "fx_smoke",
                "ULTIMATE — nuvem de 8 m no ponto mirado por 8s: 35% por segundo, e quem estiver dentro recebe 60% menos cura e fica 35% mais lento.",
                null, null, 0, 0, 0, 1.4f, "miasma", null, 0, 0, false, 8f, 1f, 0.35f, 0, 0, null), null);
            O("sword", 1, 'b', S("Golpe Heroico", "cone", 4.0f, 2.0f, 4.0f, 0, "fx_slash",
                "Golpe rápido à frente: 200% num leque de 80° e os seus ataques ficam 15% mais rápidos por 4s. Provoca os monstros.",
                null, "quick15", 80f, 0, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), t => t.Taunt = true);
            // "stun05" is the 0.5 s stun in the description, and the same id is used by Carga do
            // Abordador.
            O("sword", 1, 'c', S("Pancada de Escudo", "cone", 8f, 3.2f, 3.5f, 0, "fx_sword_hit",
                "Bate com o escudo: 320% num leque de 70° e atordoa por 0,5s. Provoca os monstros.",
                "stun05", null, 70f, 0, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), t => t.Taunt = true);
            O("sword", 2, 'b', S("Golpe Mutilador", "cone", 12f, 1.4f, 4.6f, 0, "fx_slash",
                "Corte baixo num leque de 100°: 140%, lentidão de 40% por 3s e ferida aberta (o alvo recebe 50% menos cura por 6s).",
                "hamstring", null, 100f, 0, 0, 0.5f, "wound", null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            O("sword", 2, 'c', S("Golpe Interruptor", "line", 8f, 1.5f, 6f, 0, "fx_sword_hit",
                "Estocada numa linha de 6 m: 150% e silêncio de 2s (interrompe a conjuração).", "silence", null, 0, 1.6f, 0, 0.5f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            O("sword", 3, 'b', S("Muralha de Escudos", "self", 18f, 0f, 0, 6, "fx_shield",
                "Você e os aliados em 6 m recebem 45% menos dano por 6s.",
                null, null, 0, 0, 0, 0.5f, null, "wall", 0, 0, false, 0, 0, 0, 0, 0, null), null);
            O("hammer", 1, 'b', S("Martelada Pesada", "cone", 6f, 1.2f, 4.5f, 0, "fx_slash",
                "Golpe pesado à frente, sem controle: 120% num leque de 90°. Provoca os monstros.", null, null, 90f, 0, 0, 0.6f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), t => t.Taunt = true);
            O("hammer", 1, 'c', S("Onda de Choque", "line", 6f, 1.2f, 9f, 0, "fx_nova",
                "Fissura numa linha de 9 m: 120% e lentidão de 40% por 3s.", "hamstring", null, 0, 2.5f, 0, 0.6f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
            // A "ground" skill centres on the aimed point up to the 12 m range, hitting within 4 m
            // of it.
            O("hammer", 2, 'c', S("Gêiser de Pedra", "ground", 10f, 1.9f, 12f, 4, "fx_nova",
                "Jato de pedras no ponto mirado (até 12 m): 190% em 4 m e silêncio de 2s (interrompe a conjuração).", "silence", null, 0, 0, 0, 0.8f, null, null, 0, 0, false, 0, 0, 0, 0, 0, null), null);
        }
    }
}
