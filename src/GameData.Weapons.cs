/*
 * Fills the shared Weapons and Skills tables with nineteen weapon families, eleven in faction 1
 * and eight in faction 2. Each family carries exactly four SkillDef entries built by S. The local
 * helper W gives every skill an id made from the family id and its slot, an unlock value read from
 * SkillUnlock by slot, and an ultimate flag on the fourth slot. It also appends a cast or instant
 * suffix to the description, then stores the family under its id. After all families are
 * registered, a final pass looks some of them up by id to set their PvE damage dealt and taken.
 */
using System;
using SidekickCharacters;
using UnityEngine;

namespace Tides
{
    public static partial class GameData
    {
        // ===================================================== Definitions
        private static void BuildWeapons()
        {
            // helper to register a weapon and its four skills
            void W(WeaponFamily w, SkillDef[] skills)
            {
                // Every array passed in this method has four entries, so i runs from 0 to 3. That
                // one index drives the id suffix, the SkillUnlock lookup and the ultimate flag, so
                // the order of the array is also the slot order.
                for (int i = 0; i < skills.Length; i++)
                {
                    var s = skills[i];
                    // Ids are the family id, an underscore and the 1-based slot, so the pistol's
                    // skills become pistol_1 to pistol_4. Every family id in this method is
                    // distinct, so no two skills share an id.
                    s.Id = w.Id + "_" + (i + 1);
                    // SkillUnlock is read at indices 0 to 3 and needs at least four entries. Slot
                    // 1 of every family gets the same unlock value, slot 2 the next one, and so
                    // on.
                    s.Unlock = SkillUnlock[i];
                    // Only the fourth slot is flagged. In every family below, the fourth skill is
                    // the one whose description starts with ULTIMATE and whose third S argument is
                    // 60.
                    s.Ult = i == 3;
                    // The table is keyed by the generated id. The description suffix is appended
                    // after this store: a positive Cast adds "Conjuração:" followed by CastText of
                    // that value, and zero or less adds "Instantânea.", after whatever text S
                    // produced.
                    Skills[s.Id] = s;
                    // tag skills that channel before acting with their cast time
                    s.Desc += s.Cast > 0f ? " Conjuração: " + CastText(s.Cast) + "." : " Instantânea.";
                }
                // The family keeps the same array that was just processed, so its Skills are in
                // slot order with the ultimate last.
                w.Skills = skills;
                // Families are keyed by Id. The PvE pass at the end indexes Weapons by these same
                // strings, so W must already have run for every name it uses.
                Weapons[w.Id] = w;
            }

            // Base families such as this one set no Base, Req or ReqLv, and later families name
            // one of them in Req. Interval takes the shared RollStart constant rather than a
            // literal. The pistol does not set Block, so its AltDesc describes aiming rather than
            // blocking.
            var pistol = new WeaponFamily
            {
                Id = "pistol", Name = "Pistola", ClassName = "Pistoleiro",
                Role = "Dano rápido a média distância", Faction = 1,
                Dmg = 22f, Interval = RollStart, Range = 38f, ProjSpeed = 140f, Mag = 6, Reload = 1.8f,
                AltDesc = "Mirar (precisão)",
                In1 = new[] { "bar" }, N1 = 16, In2 = new[] { "plank" }, N2 = 8
            };
            // S arguments are positional. In most skills the fourth argument mirrors the
            // description's percentage (4.35 for 435%) and the sixth mirrors the stated area
            // radius (4.5 for 4,5 m). The eleventh argument grows with the cone's width: 55 here
            // for a forward fan, 360 on Tempestade de Balas, which fires in every direction.
            W(pistol, new SkillDef[] {
                S("Leque de Chumbo", "cone", 7f, 4.35f, 13f, 0f, "fx_muzzle_big", "Descarga em leque à frente: 435% em todos no cone.", null, null, 55f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Tiro Explosivo", "proj", 11f, 5.10f, 38f, 4.5f, "fx_explosion", "Bala explosiva: 510% em área de 4,5 m.", null, null, 0f, 0f, 0f, TitanDpsShare, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Granada de Fumaça", "ground", 16f, 1.60f, 22f, 6f, "fx_smoke", "Fumaça no ponto mirado: 160% e lentidão de 50% por 4s.", "smoke", null, 0f, 0f, 0f, 0.9f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Tempestade de Balas", "cone", 60f, 6.10f, 10f, 0f, "fx_explosion_big", "ULTIMATE — gira disparando em todas as direções: 610% em 10 m ao redor.", null, null, 360f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // Mag 2 allows two shots between reloads, against six for the pistol. Its Range of 85
            // is the longest set in this method.
            var rifle = new WeaponFamily
            {
                Id = "rifle", Name = "Mosquete", ClassName = "Fuzileiro",
                Role = "Atirador de longa distância", Faction = 1,
                Dmg = 56f, Interval = 0.9f, Range = 85f, ProjSpeed = 220f, Mag = 2, Reload = 2.6f,
                AltDesc = "Luneta (zoom)",
                In1 = new[] { "bar" }, N1 = 20, In2 = new[] { "plank" }, N2 = 12
            };
            // The ninth argument names an effect on targets, here "stun" to match the 1,2s stun
            // text. The tenth names a buff on the caster, such as "eagle" on Olho de Águia for
            // +25% damage. Self skills pass zero for both multiplier and radius.
            W(rifle, new SkillDef[] {
                S("Tiro Perfurante", "line", 7f, 2.4f, 60f, 0f, "fx_hit_big", "Atravessa todos os inimigos em linha reta: 240%.", null, null, 0f, 1.8f, 0f, 0.8f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Tiro de Concussão", "proj", 12f, 1.55f, 70f, 4.5f, "fx_explosion", "Explode em 4,5 m: 155% e atordoa por 1,2s.", "stun", null, 0f, 0f, 0f, 0.8f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Olho de Águia", "self", LakeR, 0f, 0f, 0f, "fx_buff", "+25% de dano por 6s.", null, "eagle", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Canhonada", "ground", 60f, 2.85f, 45f, 8.5f, "fx_explosion_big", "ULTIMATE — bala de canhão no ponto mirado: 285% em 8,5 m e atordoa por 1,2s.", "stun", null, 0f, 0f, 0f, 1.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // Dmg takes FarmBuildRadius and ProjSpeed takes LakeR, so editing those shared
            // constants changes this family too. Arc is set only here and on the flask family, the
            // two thrown families.
            var bomb = new WeaponFamily
            {
                Id = "bomb", Name = "Bombas", ClassName = "Bombardeiro",
                Role = "Dano em área e controle", Faction = 1,
                Dmg = FarmBuildRadius, Interval = 1.5f, Range = 24f, Radius = 4f, ProjSpeed = LakeR, Arc = true,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "cloth" }, N1 = 16, In2 = new[] { "bar" }, N2 = 8
            };
            // Bombardeio passes LakeX as its fifth argument, where the other ground ultimates pass
            // a literal distance.
            W(bomb, new SkillDef[] {
                S("Barril de Pólvora", "proj", 8f, 2.5f, 24f, 6.5f, "fx_explosion_big", "Barril arremessado: 250% em 6,5 m.", null, null, 0f, 0f, 0f, 0.8f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Bomba de Fumaça", "proj", 14f, 0.85f, 24f, 6f, "fx_smoke", "85% e lentidão de 50% por 4s em 6 m.", "smoke", null, 0f, 0f, 0f, TitanDpsShare, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Estilhaços", "cone", 10f, 2.45f, 11f, 0f, "fx_explosion", "Carga de estilhaços em leque: 245% no cone.", null, null, 80f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Bombardeio", "ground", 60f, 3.80f, LakeX, 10f, "fx_explosion_big", "ULTIMATE — chuva de bombas no ponto mirado: 380% em 10 m.", null, null, 0f, 0f, 0f, 1.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // This is the first derived family. Base holds a kind string (melee1h), Req names the
            // pistol family, and ReqLv takes PassChest, the same constant used by every derived
            // family in this method. Melee families set Melee and leave ProjSpeed, Mag and Reload
            // unset.
            var sabre = new WeaponFamily
            {
                Id = "sabre", Name = "Sabre", ClassName = "Espadachim",
                Role = "Corpo a corpo ágil com sangramento", Faction = 1,
                Base = "melee1h", Req = "pistol", ReqLv = PassChest,
                Dmg = 18f, Interval = 0.50f, Range = 3.2f, Melee = true,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "bar" }, N1 = 16, In2 = new[] { "leather" }, N2 = 8
            };
            // Finta is a backstep with a zero multiplier and the "dodge" caster buff. Its
            // fourteenth argument is also zero, unlike the other skills in this family.
            // "bleed_deep" on the ultimate is a separate id from "bleed", matching its stronger
            // and longer text.
            W(sabre, new SkillDef[] {
                S("Corte Sangrento", "cone", 6f, 3.80f, 4.2f, 0f, "fx_slash", "Talho em arco: 380% e sangramento (25% por segundo, 4s).", "bleed", null, 110f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Investida do Corsário", "leap", 10f, 6.20f, 12f, 0f, "fx_slash", "Avança até o ponto mirado atravessando os inimigos: 620% em todos no caminho e sangramento.", "bleed", null, 0f, 3f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Finta", "backstep", 12f, 0.00f, 7f, 0f, "fx_dust", "Recua num salto e ignora quase todo o dano por um instante.", null, "dodge", 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Dança das Lâminas", "cone", 60f, 7.45f, 6f, 0f, "fx_slash", "ULTIMATE — redemoinho de cortes: 745% em 6 m ao redor e hemorragia (40% por segundo, 5s).", "bleed_deep", null, 360f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // BonusHp 12 ties with the hammer for the highest value in this method. Apart from the
            // blunderbuss, BonusHp is set only on melee families.
            var boardaxe = new WeaponFamily
            {
                Id = "boardaxe", Name = "Machado de Abordagem", ClassName = "Abordador",
                Role = "Tanque de abordagem: puxa e aguenta", Faction = 1,
                Base = "melee2h", Req = "rifle", ReqLv = PassChest,
                Dmg = 26f, Interval = 1.00f, Range = 3.8f, Melee = true,
                BonusHp = 12f, Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "bar" }, N1 = 20, In2 = new[] { "plank" }, N2 = 12
            };
            // Fúria do Kraken is a self skill that still lists a target effect ("stun") and a
            // caster buff ("ironhide") with a 7,5 m radius. A self kind can therefore hit enemies
            // around the caster as well as buffing them.
            W(boardaxe, new SkillDef[] {
                S("Golpe Rachador", "cone", 6f, 2.75f, 4.8f, 0f, "fx_slash", "Machadada em arco: 275% e lentidão de 40% por 3s.", "hamstring", null, 120f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Gancho de Abordagem", "hook", 14f, 2.30f, LakeR, 0f, "fx_sword_hit", "Arremessa o gancho na direção da mira: o primeiro inimigo atingido é puxado até você, sofre 230% e fica atordoado por 1,2s.", "stun", null, 0f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Couraça de Ferro", "self", LakeR, 0f, 0f, 0f, "fx_shield", "Recebe 30% menos dano por 6s.", null, "ironhide", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Fúria do Kraken", "self", 60f, 3.85f, 0f, 7.5f, "fx_nova", "ULTIMATE — golpe no convés: 385% em 7,5 m, atordoa por 1,2s e você recebe 30% menos dano por 6s.", "stun", "ironhide", 0f, 0f, 0f, 1.3f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // This is one of only two families with Support set. AtkHeal 0.03 is the only
            // basic-attack heal in this method and matches the 3% per flask given in Role. Base
            // and Req both name bomb.
            var flask = new WeaponFamily
            {
                Id = "flask", Name = "Frascos do Cirurgião", ClassName = "Cirurgião de Bordo",
                Base = "bomb", Req = "bomb", ReqLv = PassChest, Support = true,
                Role = "Suporte: frascos que ferem os inimigos e curam os aliados (3% da vida por frasco), purificação e anti-cura", Faction = 1,
                Dmg = 36f, Interval = 1.50f, Range = 24f, Radius = 3.5f, ProjSpeed = LakeR, Arc = true,
                AtkHeal = 0.03f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "cloth" }, N1 = 16, In2 = new[] { "plank" }, N2 = 8
            };
            // The thirteenth argument carries the heal fraction, 0.16 for 16% of max life. The
            // sixteenth names a buff given to allies ("haste", "elixir"). The nineteenth is true
            // only on Sais Revigorantes, the skill whose text removes negative effects.
            W(flask, new SkillDef[] {
                S("Frasco Curativo", "proj", 7f, 0f, 24f, 5f, "fx_heal", "Frasco que estoura no ponto mirado: cura 16% da vida máxima dos aliados em 5 m (em você, 30% disso).", null, null, 0f, 0f, 0.16f, TitanDpsShare, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Sais Revigorantes", "proj", 16f, 0f, 24f, 6f, "fx_buff", "Remove efeitos negativos dos aliados em 6 m e dá +30% de velocidade por 5s.", null, null, 0f, 0f, 0f, 0.6f, null, "haste", 0f, 0f, true, 0f, 0f, 0f, 0f, 0, null),
                S("Névoa Pútrida", "ground", 14f, 0.80f, 24f, 6f, "fx_smoke", "Nuvem no ponto mirado: 80%, e os inimigos recebem 60% menos cura e ficam 35% mais lentos por 5s.", "miasma", null, 0f, 0f, 0f, 0.9f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Elixir do Almirante", "ground", 60f, 0f, 24f, 9f, "fx_heal", "ULTIMATE — aliados em 9 m curam 6% da vida máxima por segundo e causam +20% de dano por 8s (em você a cura vale 30%).", null, null, 0f, 0f, 0f, 1.4f, null, "elixir", 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // Mag takes PassChest, the same constant every derived family uses for ReqLv, so
            // changing that constant moves both values. Range takes LakeX.
            var dualpistol = new WeaponFamily
            {
                Id = "dualpistol", Name = "Pistolas Duplas", ClassName = "Pistoleiro Duplo",
                Role = "Rajadas a média distância e muita mobilidade", Faction = 1,
                Base = "pistol", Req = "pistol", ReqLv = PassChest,
                Dmg = 15f, Interval = 0.26f, Range = LakeX, ProjSpeed = 140f, Mag = PassChest, Reload = 2f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "bar" }, N1 = 16, In2 = new[] { "plank" }, N2 = 8
            };
            // At 10, Fogo Cruzado has the largest fourth argument in this method, matching 1000%
            // in its text.
            W(dualpistol, new SkillDef[] {
                S("Rajada Dupla", "line", 6f, 8f, LakeX, 0f, "fx_muzzle_big", "Dois tiros que atravessam todos os inimigos em linha reta: 800%.", null, null, 0f, 1.4f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Tiro nas Pernas", "proj", 10f, 4.5f, 34f, 2.5f, "fx_hit_big", "Bala no ponto mirado: 450% em 2,5 m e lentidão de 40% por 3s.", "hamstring", null, 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Rolamento Armado", "backstep", 12f, 0f, 7f, 0f, "fx_dust", "Rola para trás e ignora quase todo o dano por um instante.", null, "dodge", 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Fogo Cruzado", "cone", 60f, 10f, 14f, 0f, "fx_explosion_big", "ULTIMATE — descarrega as duas pistolas à frente: 1000% em todos no cone e sangramento (25% por segundo, 4s).", "bleed", null, 70f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // Shares Base, Req, ReqLv and materials with the sabre. It differs only in Dmg 17 and
            // Range 3.4 among its family values.
            var rapier = new WeaponFamily
            {
                Id = "rapier", Name = "Rapieira", ClassName = "Duelista",
                Role = "Corpo a corpo de alvo único: estocadas rápidas e precisas", Faction = 1,
                Base = "melee1h", Req = "pistol", ReqLv = PassChest,
                Dmg = 17f, Interval = 0.50f, Range = 3.4f, Melee = true,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "bar" }, N1 = 16, In2 = new[] { "leather" }, N2 = 8
            };
            // "stun05" is its own effect id, matching the shorter 0,5s stun in the text of Avanço
            // Relâmpago. Postura de Duelo reuses the rifle's "eagle" buff but passes a literal 16
            // as its third argument, where Olho de Águia passes LakeR.
            W(rapier, new SkillDef[] {
                S("Estocada Precisa", "line", 5f, 4.00f, 5.5f, 0f, "fx_slash", "Estocada longa à frente: 400% em quem estiver na linha.", null, null, 0f, 1.2f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Avanço Relâmpago", "leap", 10f, 4.60f, 12f, 0f, "fx_slash", "Avança até o ponto mirado: 460% em quem estiver no caminho e atordoa por 0,5s.", "stun05", null, 0f, 3f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Postura de Duelo", "self", 16f, 0f, 0f, 0f, "fx_buff", "+25% de dano por 6s.", null, "eagle", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Mil Estocadas", "cone", 60f, 8f, 5.5f, 0f, "fx_slash", "ULTIMATE — sequência de estocadas à frente: 800% no cone e hemorragia (40% por segundo, 5s).", "bleed_deep", null, 70f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // With Mag 1, every shot is followed by a reload. Range takes LakeR.
            var blunderbuss = new WeaponFamily
            {
                Id = "blunderbuss", Name = "Bacamarte", ClassName = "Trabuqueiro",
                Role = "Tiro devastador de perto, controle e resistência", Faction = 1,
                Base = "rifle", Req = "rifle", ReqLv = PassChest,
                Dmg = 60f, Interval = 1.00f, Range = LakeR, ProjSpeed = 160f, Mag = 1, Reload = 1.9f,
                BonusHp = 8f, Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "bar" }, N1 = 20, In2 = new[] { "plank" }, N2 = 12
            };
            // Every skill here except Gibão Reforçado is a cone, with the eleventh argument
            // between 50 and 80.
            W(blunderbuss, new SkillDef[] {
                S("Chumbo Grosso", "cone", 6f, 2.30f, 9f, 0f, "fx_muzzle_big", "Descarga de chumbo em leque à frente: 230% em todos no cone.", null, null, 50f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Coice do Trabuco", "cone", 12f, 1.40f, 6f, 0f, "fx_explosion", "Tiro à queima-roupa: 140% e atordoa por 1,2s quem estiver bem à sua frente.", "stun", null, 80f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Gibão Reforçado", "self", LakeR, 0f, 0f, 0f, "fx_shield", "Recebe 30% menos dano por 6s.", null, "ironhide", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Canhão de Mão", "cone", 60f, 5.20f, 13f, 0f, "fx_explosion_big", "ULTIMATE — tiro de canhão em leque: 520% no cone e atordoa por 1,2s.", "stun", null, 60f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // Dmg takes LakeX instead of a literal. Range 4.6 is the longest melee reach set in
            // this method.
            var spear = new WeaponFamily
            {
                Id = "spear", Name = "Lança de Abordagem", ClassName = "Arpoador",
                Role = "Alcance no corpo a corpo, puxa com arpão e prende", Faction = 1,
                Base = "melee2h", Req = "rifle", ReqLv = PassChest,
                Dmg = LakeX, Interval = 1.00f, Range = 4.6f, Melee = true,
                BonusHp = 10f, Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "plank" }, N1 = 20, In2 = new[] { "bar" }, N2 = 12
            };
            // Varrida de Lança reuses the "smoke" effect id for its 50% slow over 4s, the same id
            // as the smoke grenades. Its cone argument of 200 is the widest in this method short
            // of 360. The ultimate uses "rooted", which the bow and coral ultimates or skills also
            // use.
            W(spear, new SkillDef[] {
                S("Estocada Longa", "line", 6f, 3f, 7f, 0f, "fx_slash", "Estocada de 7 m à frente: 300% e lentidão de 40% por 3s.", "hamstring", null, 0f, 1.6f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Arpão", "hook", 13f, 2.20f, 22f, 0f, "fx_sword_hit", "Arremessa o arpão na direção da mira: o primeiro inimigo atingido é puxado até você, sofre 220% e fica atordoado por 1,2s.", "stun", null, 0f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Varrida de Lança", "cone", 10f, 2.60f, 5.2f, 0f, "fx_slash", "Giro largo da lança: 260% e lentidão de 50% por 4s.", "smoke", null, 200f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Tempestade de Arpões", "ground", 60f, 3.90f, LakeX, 8f, "fx_explosion_big", "ULTIMATE — chuva de arpões no ponto mirado: 390% em 8 m e prende os inimigos (velocidade 25%) por 2,5s.", "rooted", null, 0f, 0f, 0f, 1.4f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // Base says staff while Req says bomb, so the two fields are independent. This faction
            // 1 family takes the staff kind but is unlocked from the bomb family.
            var coral = new WeaponFamily
            {
                Id = "coral", Name = "Cajado de Coral", ClassName = "Feiticeira da Maré",
                Role = "Mago da maré: água, maldições e prisão", Faction = 1,
                Base = "staff", Req = "bomb", ReqLv = PassChest,
                Dmg = 25f, Interval = 0.80f, Range = 40f, Radius = 1.8f, ProjSpeed = 45f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "plank" }, N1 = 20, In2 = new[] { "cloth" }, N2 = 12
            };
            // "curse" on Maldição do Afogado is the effect id whose text adds 15% damage taken,
            // and the occult family reuses it. Jato da Maré and Prisão de Bolha pass shared
            // constants as their fifth argument where most skills pass literals.
            W(coral, new SkillDef[] {
                S("Jato da Maré", "line", 4f, 2.50f, LakeR, 0f, "fx_magic_hit", "Jato d'água em linha de 20 m: 250% e lentidão de 40% por 3s.", "chill", null, 0f, 3f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Maldição do Afogado", "proj", 12f, 1.60f, 36f, 5f, "fx_magic_hit", "Bolha amaldiçoada que estoura no ponto mirado: 160% em 5 m e os inimigos recebem 15% mais dano.", "curse", null, 0f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Prisão de Bolha", "ground", 15f, 1.20f, LakeX, 4f, "fx_nova", "Bolha no ponto mirado: 120% e prende os inimigos (velocidade 25%) por 2,5s.", "rooted", null, 0f, 0f, 0f, TitanDpsShare, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Maremoto", "ground", 60f, 4.60f, 34f, 10f, "fx_explosion_big", "ULTIMATE — onda gigante no ponto mirado: 460% em 10 m e atordoa por 1,2s.", "stun", null, 0f, 0f, 0f, 1.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // ---------------- SYLVARIS ----------------
            var bow = new WeaponFamily
            {
                Id = "bow", Name = "Arco", ClassName = "Arqueiro",
                Role = "Dano carregado à distância", Faction = 2,
                Dmg = 42f, Interval = 1.25f, Range = 65f, ProjSpeed = 85f, Charge = true,
                AltDesc = "Mirar (zoom leve)",
                In1 = new[] { "plank" }, N1 = 20, In2 = new[] { "cloth" }, N2 = 12
            };
            // The bow family above is the only one that sets Charge, and it has no Mag or Reload.
            // "volley" on Saraivada is an effect id no other skill uses.
            W(bow, new SkillDef[] {
                S("Flecha Perfurante", "line", 7f, 2.95f, 50f, 0f, "fx_arrow_hit", "Atravessa todos em linha reta: 295%.", null, null, 0f, 1.6f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Saraivada", "cone", 10f, 3.05f, 24f, 0f, "fx_arrow_hit", "Leque de flechas à frente: 305% em todos os inimigos no leque e lentidão de 40% por 2s.", "volley", null, 46f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Salto Felino", "backstep", 10f, 0f, 8f, 0f, "fx_dust", "Salta para trás e ignora quase todo o dano por um instante.", null, "dodge", 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Tempestade de Sylvaris", "ground", 60f, 4.40f, 45f, 9f, "fx_arrow_rain", "ULTIMATE — tempestade de flechas: 440% em 9 m e enraíza por 2,5s.", "rooted", null, 0f, 0f, 0f, 1.4f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // The base family of faction 2 melee. Interval takes TitanDpsShare and Radius is set
            // explicitly to 0. Its AltDesc is the only one that mentions a shield reducing blocked
            // damage further.
            var sword = new WeaponFamily
            {
                Id = "sword", Name = "Espada", ClassName = "Guardião",
                Role = "Tanque corpo a corpo", Faction = 2,
                Dmg = 19f, Interval = TitanDpsShare, Range = 3.4f, Radius = 0f, Melee = true, BonusHp = 4f,
                Block = true, AltDesc = "Bloquear (-50% de dano; -70% com Escudo)",
                In1 = new[] { "bar" }, N1 = 16, In2 = new[] { "leather" }, N2 = 8
            };
            // Corrente de Sylvaris follows the same pattern as the other hook skills, Gancho de
            // Abordagem and Arpão: kind "hook", a "stun" effect and a fourteenth argument of 0.6.
            W(sword, new SkillDef[] {
                S("Corte Giratório", "cone", 6f, 2.90f, 4.6f, 0f, "fx_slash", "Golpe em arco ao redor: 290% em todos a 4,6 m.", null, null, 360f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Corrente de Sylvaris", "hook", 14f, 2.15f, 22f, 0f, "fx_sword_hit", "Lança uma corrente na direção da mira: o primeiro inimigo atingido é puxado até você, sofre 215% e fica atordoado por 1,2s.", "stun", null, 0f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Salto Heroico", "leap", 12f, 3.65f, 14f, 5f, "fx_nova", "Salta até o ponto mirado: 365% em 5 m e lentidão ao aterrissar.", "smoke", null, 0f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Julgamento", "self", 60f, 4.40f, 0f, 8f, "fx_shield", "ULTIMATE — onda de choque de 440% em 8 m que atordoa, e você recebe 40% menos dano por 4s.", "stun", "bulwark", 0f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // Req names sword while Base names melee2h, like the boardaxe and spear, which are
            // unlocked from the rifle.
            var hammer = new WeaponFamily
            {
                Id = "hammer", Name = "Martelo de Guerra", ClassName = "Quebra-Muralhas",
                Role = "Tanque de controle: atordoa em área", Faction = 2,
                Base = "melee2h", Req = "sword", ReqLv = PassChest,
                Dmg = 36f, Interval = 1.25f, Range = 3.8f, Melee = true, BonusHp = 12f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "bar" }, N1 = 20, In2 = new[] { "plank" }, N2 = 12
            };
            // The fifteenth argument names a second effect on targets. Terremoto pairs "stun" with
            // "hamstring", matching its text of a stun followed by a 40% slow. "stun1" on Golpe
            // Sísmico is a separate id for its 1s stun.
            W(hammer, new SkillDef[] {
                S("Golpe Sísmico", "ground", 8f, 1.60f, 8f, 4f, "fx_nova", "Martelada no chão no ponto mirado (até 8 m): 160% em 4 m e atordoa por 1s.", "stun1", null, 0f, 0f, 0f, 0.9f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Varredura", "cone", 7f, 1.40f, 5f, 0f, "fx_slash", "Giro largo à frente: 140% e lentidão de 40% por 3s.", "hamstring", null, 140f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Investida do Aríete", "leap", 13f, 1.50f, 13f, 4.5f, "fx_nova", "Salta até o ponto mirado: 150% em 4,5 m e atordoa por 0,5s.", "stun05", null, 0f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Terremoto", "self", 60f, 1.95f, 0f, 9f, "fx_explosion_big", "ULTIMATE — o chão se parte: 195% em 9 m, atordoa por 1,2s e deixa lentidão de 40% por 3s.", "stun", null, 0f, 0f, 0f, 1.4f, "hamstring", null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // No other family uses the Base "dual". Its Interval of 0.42 is shorter than that of
            // any other melee family that sets a literal Interval.
            var axes = new WeaponFamily
            {
                Id = "axes", Name = "Machados Gêmeos", ClassName = "Ceifador",
                Role = "Lutador: ataques rápidos e roubo de vida", Faction = 2,
                Base = "dual", Req = "sword", ReqLv = PassChest,
                Dmg = 15f, Interval = 0.42f, Range = 3.2f, Melee = true, BonusHp = 6f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "bar" }, N1 = 20, In2 = new[] { "leather" }, N2 = 12
            };
            // The eighteenth argument holds the fraction of damage returned as life: 0.2 on Talho
            // Duplo and 0.3 on Ceifa Sangrenta, each matching its text. Frenesi gets its life
            // steal from the "frenzy" buff instead.
            W(axes, new SkillDef[] {
                S("Talho Duplo", "cone", 5f, 5.65f, 4.2f, 0f, "fx_slash", "Dois cortes à frente: 565%, e 20% do dano volta como vida.", null, null, 100f, 0f, 0f, 0.5f, null, null, 0f, 0.2f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Arremesso de Machado", "line", 9f, 6.7f, 22f, 0f, "fx_hit_big", "Machado arremessado em linha reta: 670% e lentidão de 40% por 3s.", "hamstring", null, 0f, 1.6f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Frenesi", "self", LakeR, 0f, 0f, 0f, "fx_buff", "Por 8s: ataques 20% mais rápidos e 10% de roubo de vida.", null, "frenzy", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Ceifa Sangrenta", "cone", 60f, 8f, 6.5f, 0f, "fx_slash", "ULTIMATE — ceifa tudo ao redor: 800% em 6,5 m, sangramento, e 30% do dano volta como vida.", "bleed", null, 360f, 0f, 0f, 1.2f, null, null, 0f, 0.3f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // The three faction 2 staves derived from this family, plus the coral staff, share its
            // Radius of 1.8 and ProjSpeed of 45.
            var staff = new WeaponFamily
            {
                Id = "staff", Name = "Cajado de Fogo", ClassName = "Piromante",
                Role = "Mago de dano em área e queimadura", Faction = 2,
                Dmg = 29f, Interval = 0.80f, Range = 42f, Radius = 1.8f, ProjSpeed = 45f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "plank" }, N1 = 20, In2 = new[] { "cloth" }, N2 = 12
            };
            // The "field" kind uses the twentieth to twenty-second arguments. Campo Ardente passes
            // 4, 0.5 and 0.19, matching ground that burns for 4s at 19% every half second. Tornado
            // de Chamas passes 5, 0.5 and 0.26 the same way. By their text, "bolt" skills stop at
            // the first enemy in the path.
            W(staff, new SkillDef[] {
                S("Seta Flamejante", "bolt", 4f, 1.8f, 40f, 0f, "fx_explosion", "Dardo de fogo na direção da mira: 180% no primeiro inimigo do caminho e queimadura (15% por segundo, 4s).", "burn", null, 0f, 1.6f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Campo Ardente", "field", 10f, 0.95f, 35f, 3.5f, "fx_explosion", "Orbe em chamas no ponto mirado: 95% em 3,5 m e queimadura; o chão fica pegando fogo por 4s, 19% a cada meio segundo.", "burn", null, 0f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 4f, 0.5f, 0.19f, 0f, 0, null),
                S("Clarão Furioso", "bolt", 14f, 1.9f, 45f, 5f, "fx_explosion", "Clarão que explode no primeiro inimigo do caminho: 190% em 5 m e queimadura por 4s.", "burn", null, 0f, 1.6f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Tornado de Chamas", "field", 60f, RollStart, 35f, 5f, "fx_explosion_big", "ULTIMATE — tornado de fogo no ponto mirado por 5s: 40% ao surgir e 26% a cada meio segundo em 5 m; quem sai continua em queimadura profunda (25% por segundo, 5s).", "burn", null, 0f, 0f, 0f, 1.2f, "burn_deep", null, 0f, 0f, false, 5f, 0.5f, 0.26f, 0f, 0, null)
            });

            // Has the same numbers as the occult staff; only the materials differ.
            var frost = new WeaponFamily
            {
                Id = "frost", Name = "Cajado de Gelo", ClassName = "Criomante",
                Role = "Mago de controle: lentidão e prisão", Faction = 2,
                Base = "staff", Req = "staff", ReqLv = PassChest,
                Dmg = 27f, Interval = 0.80f, Range = 42f, Radius = 1.8f, ProjSpeed = 45f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "plank" }, N1 = 20, In2 = new[] { "cloth" }, N2 = 12
            };
            // Bomba de Gelo reuses the field arguments for a delayed blast: 1.6, 1.6 and 3.1 line
            // up with its 1,6s wait and 310% explosion. Rajada Ártica passes 2.2 there for its
            // 2,2s channel. Bola de Neve Gigante is the only "roll" kind and the only skill with a
            // nonzero twenty-third argument.
            W(frost, new SkillDef[] {
                S("Surto Congelado", "line", 3f, 2.30f, 18f, 0f, "fx_magic_hit", "Congela o chão à sua frente num caminho de 18 m de comprimento por 4 m de largura: 230% em todos os inimigos no caminho e lentidão de 20% por 4s.", "frostsurge", null, 0f, 4f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Bomba de Gelo", "field", 10f, 0.3f, LakeX, 5f, "fx_nova", "Bomba no ponto mirado: lentidão de 40% em 5 m na hora e, depois de 1,6s, explode causando 310% e lentidão de 50% por 6s.", "chill", null, 0f, 0f, 0f, 0.5f, "chill_deep", null, 0f, 0f, false, 1.6f, 1.6f, 3.1f, 0f, 0, null),
                S("Rajada Ártica", "volley", 12f, 0f, 40f, 4f, "fx_magic_hit", "Canaliza por 2,2s (pode andar): a cada 0,4s dispara estilhaços na direção em que você olha, 85% em 4 m e lentidão de 40% por 3s.", "chill", null, 0f, 1.6f, 0f, 0.5f, null, null, 0f, 0f, false, 2.2f, RollStart, 0.85f, 0f, 0, null),
                S("Bola de Neve Gigante", "roll", 60f, 6.05f, 15f, 3f, "fx_nova", "ULTIMATE — lança uma bola de neve que cresce enquanto rola 15 m em linha reta, atravessando os inimigos: 605% e congela por 1,5s todo mundo que ela pegar.", "snowfreeze", null, 0f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 10f, 0, null)
            });

            // Uses leather as its second material, and in smaller amounts (16 and 8) than the
            // other faction 2 staves.
            var occult = new WeaponFamily
            {
                Id = "occult", Name = "Cajado Oculto", ClassName = "Ocultista",
                Role = "Mago sombrio: drena vida e paga com a própria", Faction = 2,
                Base = "staff", Req = "staff", ReqLv = PassChest,
                Dmg = 27f, Interval = 0.80f, Range = 42f, Radius = 1.8f, ProjSpeed = 45f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "plank" }, N1 = 16, In2 = new[] { "leather" }, N2 = 8
            };
            // The seventeenth argument is a cost taken from the caster's own max life. Its values
            // here, 0.08, 0.05 and 0.1, match the 8%, 5% and 10% in the texts, and only this
            // family sets it. Dreno Vital passes RollStart in the life-return slot.
            W(occult, new SkillDef[] {
                S("Dreno Vital", "proj", 6f, 3.40f, 40f, 3.5f, "fx_magic_hit", "Orbe sombrio: 340% em 3,5 m, e 40% do dano volta como vida.", null, null, 0f, 0f, 0f, TitanDpsShare, null, null, 0f, RollStart, false, 0f, 0f, 0f, 0f, 0, null),
                S("Pacto de Sangue", "ground", 11f, 3.95f, 35f, 5.5f, "fx_explosion", "Custa 8% da sua vida máxima: 395% em 5,5 m.", null, null, 0f, 0f, 0f, 0.9f, null, null, 0.08f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Maldição Ruinosa", "ground", 15f, 1.50f, 35f, 6f, "fx_smoke", "Custa 5% da sua vida máxima: 150% em 6 m, os alvos sofrem +15% de dano por 6s e apodrecem (22% por segundo, 5s).", "curse", null, 0f, 0f, 0f, 1f, "decay", null, 0.05f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Ceifa de Almas", "ground", 60f, 4.75f, 38f, 9f, "fx_explosion_big", "ULTIMATE — custa 10% da sua vida máxima: 475% em 9 m, e 30% do dano volta como vida.", null, null, 0f, 0f, 0f, 1.4f, null, null, 0.1f, 0.3f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // The second Support family. Its Dmg of 23 is the lowest among the staves.
            var life = new WeaponFamily
            {
                Id = "life", Name = "Cajado da Vida", ClassName = "Guardiã da Seiva",
                Role = "Suporte: cura contínua e proteção", Faction = 2,
                Base = "staff", Req = "staff", ReqLv = PassChest, Support = true,
                Dmg = 23f, Interval = 0.80f, Range = 42f, Radius = 1.8f, ProjSpeed = 45f,
                Block = true, AltDesc = "Bloquear (-50% de dano)",
                In1 = new[] { "plank" }, N1 = 20, In2 = new[] { "cloth" }, N2 = 12
            };
            // Círculo de Raízes is the only skill in this method that both damages, with a
            // multiplier of 5.60, and heals through the thirteenth argument (0.12). It applies
            // "entangle" to enemies.
            W(life, new SkillDef[] {
                S("Broto Vital", "proj", 7f, 0f, 40f, 5f, "fx_heal", "Semente que brota no ponto mirado: aliados em 5 m curam 8% da vida máxima e mais 3% por segundo por 6s (em você, 30% disso).", null, null, 0f, 0f, 0.08f, TitanDpsShare, null, "sap", 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Círculo de Raízes", "ground", 14f, 5.60f, 35f, 6f, "fx_nova", "Círculo no ponto mirado (6 m): prende os inimigos por 2s (560% de dano) e cura 12% da vida máxima dos aliados.", "entangle", null, 0f, 0f, 0.12f, 1f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Casca Protetora", "ground", 18f, 0f, 35f, 7f, "fx_shield", "Aliados em 7 m do ponto mirado recebem 35% menos dano por 6s.", null, null, 0f, 0f, 0f, 0.8f, null, "barkskin", 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
                S("Bênção de Sylvaris", "ground", 60f, 0f, 38f, 10f, "fx_heal", "ULTIMATE — cura 50% da vida máxima de todos os aliados em 10 m do ponto mirado (em você, 30% disso).", null, null, 0f, 0f, 0.5f, 1.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null)
            });

            // PvE damage dealt and taken modifiers for tank and melee families
            foreach (string t in new[] { "sword", "hammer", "boardaxe" })
            { Weapons[t].PveDmg = Rules.PveTankDmg; Weapons[t].PveTaken = Rules.PveTankTaken; }
            // Each lookup needs the named family to have been registered above. The tank set and
            // this melee set do not overlap, so no family receives both pairs of Rules values, and
            // families not listed are left untouched here.
            foreach (string t in new[] { "axes", "sabre", "rapier", "spear" })
            { Weapons[t].PveDmg = Rules.PveMeleeDmg; Weapons[t].PveTaken = Rules.PveMeleeTaken; }
        }
    }
}
