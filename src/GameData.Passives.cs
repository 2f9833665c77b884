/*
 * Defines the weapon option and passive tables and the rules around them. It validates a player's
 * five-character pick, parses path tokens into skill options or passives, and runs the build pass
 * that fills every weapon's option and passive arrays. BuildSkillOptions must run first: it gives
 * each weapon that has skills a one-option array per slot and an empty passive array. O and P then
 * grow and fill those arrays while registering each entry in the global Skills and Passives
 * tables. PickValid and the token parsers later read w.Skills and w.Passives, and PassiveModel and
 * PassiveModelName classify a passive's trigger for labels.
 */
using System;
using UnityEngine;

namespace Tides
{
    // Tabelas de jogo.
    public static partial class GameData
    {
        // Uma escolha por arma: por tecla, por passiva ou em branco. O que está
        // marcado aqui é o que aparece na barra e nas estatísticas.
        public static bool PickValid(WeaponFamily w, string pick, int mastery, out string motivo)
        {
            // motivo is reset first so every "true" return leaves it null; callers only get a
            // reason string when the result is false.
            motivo = null;
            if (w == null || w.Skills == null) { motivo = "Arma desconhecida."; return false; }
            // An empty or null pick is the blank choice and is accepted without looking at
            // mastery.
            if (string.IsNullOrEmpty(pick)) return true;
            // A pick is exactly five characters: one lowercase option letter for each of keys 1 to
            // 4, then an uppercase passive letter or '-' for none. For example, "abca-" picks
            // options a, b, c and a with no passive.
            if (pick.Length != 5) { motivo = "Escolha de habilidades inválida."; return false; }
            // The loop stops at the weapon's skill count, so on a weapon with fewer than four
            // skills the trailing letters are never checked.
            for (int i = 0; i < 4 && i < w.Skills.Length; i++)
            {
                char c = pick[i];
                // Only 'a'..'z' become an option index ('c' gives 2); any other character,
                // including an uppercase letter, yields null and fails on the next line.
                var a = c >= 'a' && c <= 'z' ? Option(w, i, c - 'a') : null;
                if (a == null) { motivo = $"A tecla {i + 1} de {w.Name} não tem a opção {c}."; return false; }
                // Mastery gate: with mastery 3 and an option whose Unlock is 5, the pick is
                // refused and the message names that option and level.
                if (mastery < a.Unlock) { motivo = $"{a.Name} libera na maestria {a.Unlock} de {w.Name}."; return false; }
            }
            if (pick[4] != '-')
            {
                // The fifth character counts from 'A': 'A' is passive 0 and 'C' is passive 2. A
                // lowercase letter lands far past the array and is rejected as null.
                int pi = pick[4] - 'A';
                var p = pi >= 0 && w.Passives != null && pi < w.Passives.Length ? w.Passives[pi] : null;
                if (p == null) { motivo = $"{w.Name} não tem a passiva {pick[4]}."; return false; }
                // Passives use the same mastery gate as key options, checked against their own
                // Unlock value.
                if (mastery < p.Unlock) { motivo = $"{p.Name} libera na maestria {p.Unlock} de {w.Name}."; return false; }
            }
            return true;
        }
        /// <summary>
        /// Only zones whose Kind is exactly "city" or "farm" return true; a null zone or any other
        /// kind, including different casing, returns false.
        /// </summary>
        public static bool PickFree(ZoneDef z) => z != null && (z.Kind == "city" || z.Kind == "farm");

        public static SkillDef OptionByPath(WeaponFamily w, string token)
        {
            // The first three characters of token are skipped unread, and the rest is a key number
            // with an optional option letter. A token shorter than three characters throws from
            // Substring.
            var body = token.Substring(3);
            int opt = 0; char letter = 'a';
            // The trailing letter is split off only when something precedes it. A body of "2b"
            // becomes key 2, option b, while a lone "b" goes to int.Parse and throws a
            // FormatException.
            if (body.Length > 1 && char.IsLetter(body[body.Length - 1]))
            {
                // The letter is case-insensitive: "3C" gives letter 'c' and option index 2.
                letter = char.ToLowerInvariant(body[body.Length - 1]);
                opt = letter - 'a';
                body = body.Substring(0, body.Length - 1);
            }
            // Without a letter the option stays 'a'/0, so "4" resolves to key 4, option a. Parsing
            // uses the invariant culture, independent of the machine's locale.
            int slot = int.Parse(body, System.Globalization.CultureInfo.InvariantCulture);
            // Keys are 1-based in tokens, so slot 1 becomes index 0 in the Option call below.
            if (slot < 1 || slot > w.Skills.Length) throw new Exception($"habilidade {slot} não existe em {w.Id}");
            var sk = Option(w, slot - 1, opt);
            if (sk == null) throw new Exception($"a habilidade {slot} de {w.Id} não tem a opção {letter}");
            return sk;
        }
        public static PassiveDef PassiveByPath(WeaponFamily w, string token)
        {
            var body = token.Substring(3);
            // The body after the three skipped characters must be a single character. It is
            // uppercased, so "b" and "B" both pick passive index 1, and any longer body sets slot
            // to -1 and throws.
            int slot = body.Length == 1 ? char.ToUpperInvariant(body[0]) - 'A' : -1;
            // A digit or symbol gives a negative index, which the range check turns into null and
            // then the exception below.
            var p = slot >= 0 && w.Passives != null && slot < w.Passives.Length ? w.Passives[slot] : null;
            if (p == null) throw new Exception($"{w.Id} não tem a passiva {body}");
            return p;
        }

        // Alimenta o termômetro de defesa da barra de habilidade.
        static bool DefenseSkill(SkillDef sk)
        {
            // Guard counts a buff that lowers damage taken or grants a shield; Strong counts
            // unstoppable, reflecting or charged buffs. Both look the id up in Buffs and treat a
            // null or unknown id as false.
            bool Guard(string id) => id != null && Buffs.TryGetValue(id, out var b)
                && (b.TakenMul < 1f || b.Shield > 0f);
            bool Strong(string id) => id != null && Buffs.TryGetValue(id, out var b)
                && (b.Unstoppable || b.Reflect > 0f || b.Charges > 0);
            // The skill's own buff and the buff it gives allies are checked alike, and a strong
            // effect qualifies whatever the skill's damage.
            if (Strong(sk.Buff) || Strong(sk.AllyBuff)) return true;   // invulnerável/invencível/reflexo/escudo
            if (Stealthy(sk)) return true;                              // ficar furtivo leva para fora da briga
            // A plain guard buff counts only when the skill deals no damage (Mult at or below
            // zero) or is of kind "backstep". A skill with Mult 1.2 and a TakenMul 0.8 buff
            // returns false.
            return (Guard(sk.Buff) || Guard(sk.AllyBuff)) && (sk.Mult <= 0f || sk.Kind == "backstep"); // só a proteção, zero de dano
        }
        // Letra de uma arma. 'set' preenche só o que diferencia.
        // Uma letra de uma tecla. Esconder ~150 letras e números à mão em cada golpe
        // virava ruído; o slot e o unlock saem do primeiro campo (1..4) e da letra (a..c).
        static SkillDef O(string fam, int key, char letter, SkillDef k, Action<SkillDef> set = null)
        {
            // Weapons[fam] must exist and already have its Options array from BuildSkillOptions;
            // otherwise this lookup or the w.Options[slot] read below throws.
            var w = Weapons[fam];
            // key is 1-based and letter starts at 'a': key 2 with letter 'b' gives slot 1, opt 1
            // and an id such as "sword_2b".
            int slot = key - 1, opt = letter - 'a';
            var u = SkillUnlockOpt[slot];
            k.Id = fam + "_" + key + letter;
            // Key 4 (slot 3) is always the ultimate.
            k.Slot = slot; k.Opt = opt; k.Ult = slot == 3;
            // Each slot has its own list of unlock levels, and a letter beyond that list reuses
            // the last entry: with two levels listed, option c takes the second.
            k.Unlock = u[Math.Min(opt, u.Length - 1)];
            // set runs before the description suffix, so a Cast value it sets decides between the
            // cast-time text and "Instantânea".
            set?.Invoke(k);
            k.Desc += k.Cast > 0 ? $" Conjuração: {CastText(k.Cast)}." : " Instantânea.";
            // A arma guarda as letras por slot ([slot][letra]).
            var arr = w.Options[slot];
            // The slot array starts with only option a from BuildSkillOptions. Adding letter c
            // grows it to three and leaves b null if it was never set, which PickValid then
            // rejects.
            if (opt >= arr.Length) { Array.Resize(ref arr, opt + 1); w.Options[slot] = arr; }
            // A repeated letter replaces the earlier option in both the slot array and the Skills
            // table.
            arr[opt] = k;
            Skills[k.Id] = k;
            return k;
        }
        // Slot e letra de cada habilidade: uma passada, em vez de atribuir um por um.
        [GameBuild(Order = 1)]
        static void BuildSkillOptions()
        {
            foreach (var w in Weapons.Values)
            {
                // Weapons without skills get no Options or Passives array, so O and P cannot be
                // called for them.
                if (w.Skills == null) continue;
                // Each run rebuilds from scratch: every slot is reset to a single option holding
                // the weapon's base skill as letter a, and passives start empty for P to grow.
                w.Options = new SkillDef[w.Skills.Length][];
                w.Passives = new PassiveDef[0];
                for (int s = 0; s < w.Skills.Length; s++)
                {
                    w.Options[s] = new[] { w.Skills[s] };
                    w.Skills[s].Slot = s; w.Skills[s].Opt = 0;
                }
                // A TauntSkill outside 0..Skills.Length-1, such as -1, marks no skill.
                if (w.TauntSkill >= 0 && w.TauntSkill < w.Skills.Length) w.Skills[w.TauntSkill].Taunt = true;
            }
            BuildOptionsOnda1(); BuildOptionsOnda1b(); BuildOptionsOnda2(); BuildOptionsOnda3();
            // BuildPassives goes through P, which needs the fresh passive arrays created above, so
            // it has to come after the reset loop.
            BuildPassives();
            TagSkills();
        }
        // O gatilho de uma passiva no modelo novo: "já estava ativa", "a cada N" ou "depois
        // de X". Quem usa é o painel de seleção.
        public static string PassiveModel(PassiveDef p)
        {
            // Checks run in a fixed order and the first match wins, so a passive with both EveryN
            // and LowHpAt is "golpe". A null passive gives an empty string.
            if (p == null) return "";
            if (p.EveryN > 0) return "golpe";
            if (p.OnSkillBuff != null || p.OnSkillReload) return "habilidade";
            if (p.LowHpAt > 0f) return "vida";
            if (p.OnKillBuff != null) return "abate";
            if (p.VsControl > 0f) return "controle";
            // Head-shot and basic-attack self-heal passives are grouped together as weapon
            // specials.
            if (p.HeadMul > 0f || p.AtkSelfHeal > 0f) return "especial";
            // Flat stat passives land here, because CdMul, Leech, MaxHpMul, TakenMul, SpeedMul,
            // AtkMul, DmgMul and HealOut are not checked above.
            return "fixa";
        }
        /// <summary>
        /// Keyed on PassiveModel's result. A null passive gives "" and falls to the default "Sempre
        /// ativa" without touching p. Icd is shown with no decimals, so 45 appears as "espera de 45
        /// s".
        /// </summary>
        public static string PassiveModelName(PassiveDef p) => PassiveModel(p) switch
        {
            "golpe" => $"A cada {p.EveryN} golpes básicos",
            "habilidade" => "Depois de usar uma habilidade",
            "vida" => $"Com a vida baixa (espera de {p.Icd:0} s)",
            "abate" => "Ao abater um inimigo",
            "controle" => "Contra alvo sob controle",
            "especial" => "Especial da arma",
            _ => "Sempre ativa",
        };
        /// <summary>
        /// letter is uppercase from 'A': 'B' gives slot 1 and the id fam + "_pb", such as
        /// "rifle_pb". The unlock level comes from PassiveUnlock, reusing its last entry for
        /// letters past its end.
        /// </summary>
        static PassiveDef P(string fam, char letter, string name, string icon, string desc, Action<PassiveDef> set)
        {
            var w = Weapons[fam];
            int entra = letter - 'A';
            var d = new PassiveDef { Id = fam + "_p" + char.ToLowerInvariant(letter), Name = name, Desc = desc,
                Icon = icon, Slot = entra, Unlock = PassiveUnlock[Math.Min(entra, PassiveUnlock.Length - 1)] };
            set(d);
            var arr = w.Passives;
            // This relies on BuildSkillOptions having set w.Passives to an array. The array grows
            // to fit the letter, so 'C' on an empty array yields length 3.
            if (entra >= arr.Length) { Array.Resize(ref arr, entra + 1); w.Passives = arr; }
            arr[entra] = d;
            // A repeated id overwrites the earlier passive in the global table and in the weapon
            // slot.
            Passives[d.Id] = d;
            return d;
        }
        static void BuildPassives()
        {
            // The table is cleared first so a rerun of the build keeps no passives from an earlier
            // pass.
            Passives.Clear();
            // "fencer" is the buff id that the sabre's passive B names as its after-skill buff.
            Buff("fencer", "Esgrimista (+5% de velocidade de ataque)", 2, b => b.AtkMul = 1.05f);
            // ---------- Pistola: herói da esquerda ----------
            P("pistol", 'A', "Último Cartucho", "sk_pas_golpe",
                "O último tiro do pente (o 6º tiro básico seguido) causa +30% de dano.",
                p => { p.EveryN = 6; p.ProcMult = 1.3f; });
            // Multipliers below 1 shorten cooldowns: CdMul 0.96 is the 4% in the text.
            P("pistol", 'B', "Pólvora Fina", "sk_pas_recarga",
                "As recargas das habilidades das teclas 1 a 3 ficam 4% mais curtas.",
                p => p.CdMul = 0.96f);
            // Low-health passives combine LowHpAt as a health fraction (0.35 for 35%), the buff id
            // to apply and Icd as the wait between uses.
            P("pistol", 'C', "Saída de Emergência", "sk_pas_fuga",
                "Ao cair abaixo de 35% da vida: +30% de velocidade por 3s (uma vez a cada 30s).",
                p => { p.LowHpAt = 0.35f; p.LowHpBuff = "rush"; p.Icd = LakeX; });
            // ---------- Fuzil: adaga da direita ----------
            P("rifle", 'A', "Tiro na Mosca", "sk_pas_abate",
                "O tiro na cabeça causa +45% de dano em vez de +30%.",
                p => p.HeadMul = 1.45f);
            // OnKillBuff makes PassiveModel class this passive as "abate".
            P("rifle", 'B', "Caçador de Recompensas", "sk_pas_abate",
                "Ao abater um inimigo: +20% de dano por 6s.",
                p => p.OnKillBuff = "bounty");
            // LowHpAt comes from the shared RollStart value rather than a literal, as in several
            // passives below.
            P("rifle", 'C', "Nervos de Aço", "sk_pas_escudo",
                "Ao cair abaixo de 40% da vida: recebe 20% menos dano por 4s (uma vez a cada 30s).",
                p => { p.LowHpAt = RollStart; p.LowHpBuff = "steel"; p.Icd = LakeX; });
            // ---------- Bomba: herói sem arma ----------
            P("bomb", 'A', "Pavio Curto", "sk_pas_recarga",
                "As recargas das habilidades das teclas 1 a 3 ficam 6% mais curtas.",
                p => p.CdMul = 0.94f);
            // EveryN counts hits, and here it is paired with the effect id in ProcTarget rather
            // than a damage ProcMult.
            P("bomb", 'B', "Estilhaços Quentes", "sk_pas_efeito",
                "Todo 5º ataque básico que acerta aplica queimadura (15% por segundo, 4s).",
                p => { p.EveryN = 5; p.ProcTarget = "burn"; });
            P("bomb", 'C', "Colete de Bombardeiro", "sk_pas_escudo",
                "Ao cair abaixo de 40% da vida: escudo de 4% da vida por 4s (uma vez a cada 45s).",
                p => { p.LowHpAt = RollStart; p.LowHpBuff = "shield10"; p.Icd = 45f; });
            // ---------- Sabre: bruxa do Sul ----------
            P("sabre", 'A', "Sangria", "sk_pas_efeito",
                "Todo 12º golpe básico que acerta aplica sangramento (25% por segundo, 4s).",
                p => { p.EveryN = 12; p.ProcTarget = "bleed"; });
            // OnSkillBuff gives the "habilidade" class, as OnSkillReload does for the
            // blunderbuss's passive B.
            P("sabre", 'B', "Esgrimista", "sk_pas_ritmo",
                "Depois de usar uma habilidade: ataques 5% mais rápidos por 2s.",
                p => p.OnSkillBuff = "fencer");
            // Leech is a fraction, so 0.02 is the 2% in the text; as a stat passive it shows as
            // "Sempre ativa".
            P("sabre", 'C', "Sede do Corsário", "sk_pas_sangue",
                "2% do dano que você causa volta como vida.",
                p => p.Leech = 0.02f);
            // ---------- Machado de Arremesso: viking ----------
            P("boardaxe", 'A', "Casco de Navio", "sk_pas_defesa",
                "A sua vida máxima aumenta 1%.",
                p => p.MaxHpMul = 1.01f);
            P("boardaxe", 'B', "Sem Fuga", "sk_pas_efeito",
                "Todo 3º golpe básico que acerta deixa o alvo 30% mais lento por 2,5s.",
                p => { p.EveryN = 3; p.ProcTarget = "crippled30"; });
            P("boardaxe", 'C', "Maré de Fúria", "sk_pas_escudo",
                "Ao cair abaixo de 40% da vida: cura 0,6% da vida por segundo por 5s (uma vez a cada 45s).",
                p => { p.LowHpAt = RollStart; p.LowHpBuff = "secondwind"; p.Icd = 45f; });
            // ---------- Frasco Explosivo: pacote ----------
            P("flask", 'A', "Mãos de Cirurgião", "sk_pas_cura",
                "+8% de cura feita pelos seus frascos.",
                p => p.HealOut = 1.08f);
            P("flask", 'B', "Frasco Reforçado", "sk_pas_golpe",
                "Todo 3º frasco básico que acerta causa +10% de dano.",
                p => { p.EveryN = 3; p.ProcMult = 1.1f; });
            // AtkSelfHeal above zero classes this passive as "especial".
            P("flask", 'C', "Autotransfusão", "sk_pas_cura",
                "A cura do frasco básico em você mesmo vale 50% em vez de 30%.",
                p => p.AtkSelfHeal = 0.5f);
            // ---------- Pistoleiras: bruxa do Norte ----------
            P("dualpistol", 'A', "Dedo Leve", "sk_pas_ritmo",
                "Os seus ataques básicos ficam 8% mais rápidos.",
                p => p.AtkMul = 1.08f);
            P("dualpistol", 'B', "Bala Extra", "sk_pas_golpe",
                "O último tiro do pente (o 10º tiro básico seguido) causa +70% de dano.",
                p => { p.EveryN = 10; p.ProcMult = 1.7f; });
            // The same "rush2" id also serves the axes' passive C.
            P("dualpistol", 'C', "Pés Ligeiros", "sk_pas_passo",
                "Depois de usar uma habilidade: +20% de velocidade por 2s.",
                p => p.OnSkillBuff = "rush2");
            // ---------- Rapieira: herdeira morta ----------
            P("rapier", 'A', "Ponto Fraco", "sk_pas_golpe",
                "Todo 5º golpe básico que acerta causa +10% de dano.",
                p => { p.EveryN = 5; p.ProcMult = 1.1f; });
            P("rapier", 'B', "Pé de Dançarino", "sk_pas_passo",
                "Você se move 5% mais rápido.",
                p => p.SpeedMul = 1.05f);
            P("rapier", 'C', "Sangue Quente", "sk_pas_ritmo",
                "Ao cair abaixo de 50% da vida: ataques 10% mais rápidos por 4s (uma vez a cada 30s).",
                p => { p.LowHpAt = 0.5f; p.LowHpBuff = "quick20"; p.Icd = LakeX; });
            // ---------- Trombone: soldada ----------
            P("blunderbuss", 'A', "Couro Curtido", "sk_pas_defesa",
                "Você recebe 4% menos dano de qualquer fonte.",
                p => p.TakenMul = 0.96f);
            // OnSkillReload is a flag with no buff id attached.
            P("blunderbuss", 'B', "Carregar e Atirar", "sk_pas_recarga",
                "Depois de usar uma habilidade, o tiro básico recarrega na hora.",
                p => p.OnSkillReload = true);
            P("blunderbuss", 'C', "Chumbo nas Pernas", "sk_pas_efeito",
                "Todo 3º tiro básico que acerta deixa o alvo 30% mais lento por 2,5s.",
                p => { p.EveryN = 3; p.ProcTarget = "crippled30"; });
            // ---------- Lança: general ----------
            P("spear", 'A', "Ponta Afiada", "sk_pas_golpe",
                "Todo 4º golpe básico que acerta causa +10% de dano.",
                p => { p.EveryN = 4; p.ProcMult = 1.1f; });
            // TakenMul 0.985 is the 1.5% reduction in the text.
            P("spear", 'B', "Postura Firme", "sk_pas_defesa",
                "Você recebe 1,5% menos dano de qualquer fonte.",
                p => p.TakenMul = 0.985f);
            // VsControl holds the bonus fraction, 0.02 for 2%, and gives the "controle" class.
            P("spear", 'C', "Caçador de Baleias", "sk_pas_controle",
                "+2% de dano contra alvos lentos, presos, atordoados ou silenciados.",
                p => p.VsControl = 0.02f);
            // ---------- Coral: mandraque ----------
            P("coral", 'A', "Maré Cheia", "sk_pas_recarga",
                "As recargas das habilidades das teclas 1 a 3 ficam 6% mais curtas.",
                p => p.CdMul = 0.94f);
            P("coral", 'B', "Ressaca", "sk_pas_efeito",
                "Todo 4º ataque básico que acerta deixa o alvo 30% mais lento por 2,5s.",
                p => { p.EveryN = 4; p.ProcTarget = "crippled30"; });
            P("coral", 'C', "Espuma Protetora", "sk_pas_escudo",
                "Ao cair abaixo de 40% da vida: escudo de 4% da vida por 4s (uma vez a cada 45s).",
                p => { p.LowHpAt = RollStart; p.LowHpBuff = "shield10"; p.Icd = 45f; });
            // ---------- Arco: arqueiro ----------
            P("bow", 'A', "Mira Élfica", "sk_pas_abate",
                "Todo o seu dano com o Arco aumenta 1,5%.",
                p => p.DmgMul = 1.015f);
            P("bow", 'B', "Flechas Farpadas", "sk_pas_efeito",
                "Todo 3º tiro básico que acerta deixa o alvo 30% mais lento por 2,5s.",
                p => { p.EveryN = 3; p.ProcTarget = "crippled30"; });
            P("bow", 'C', "Instinto de Fuga", "sk_pas_fuga",
                "Ao cair abaixo de 40% da vida: +30% de velocidade por 3s (uma vez a cada 30s).",
                p => { p.LowHpAt = RollStart; p.LowHpBuff = "rush"; p.Icd = LakeX; });
            // ---------- Espada: cavaleiro ----------
            P("sword", 'A', "Vigor do Guardião", "sk_pas_defesa",
                "A sua vida máxima aumenta 1%.",
                p => p.MaxHpMul = 1.01f);
            P("sword", 'B', "Contra-Golpe", "sk_pas_golpe",
                "Todo 4º golpe básico que acerta causa +10% de dano.",
                p => { p.EveryN = 4; p.ProcMult = 1.1f; });
            P("sword", 'C', "Lâmina Mutiladora", "sk_pas_efeito",
                "Todo 3º golpe básico que acerta corta a cura: o alvo recebe 30% menos cura por 3s.",
                p => { p.EveryN = 3; p.ProcTarget = "wound_light"; });
            // ---------- Martelo: rei ----------
            P("hammer", 'A', "Peso do Martelo", "sk_pas_efeito",
                "Todo 5º golpe básico que acerta atordoa por 0,5s (respeita a resistência a atordoamento).",
                p => { p.EveryN = 5; p.ProcTarget = "stun05"; });
            P("hammer", 'B', "Pele de Pedra", "sk_pas_defesa",
                "Você recebe 2% menos dano de qualquer fonte.",
                p => p.TakenMul = 0.98f);
            P("hammer", 'C', "Esmagador", "sk_pas_controle",
                "+3% de dano contra alvos lentos, presos, atordoados ou silenciados.",
                p => p.VsControl = 0.03f);
            // ---------- Machadinhos: marujo ruim ----------
            P("axes", 'A', "Sanguessuga", "sk_pas_sangue",
                "1,2% do dano que você causa volta como vida.",
                p => p.Leech = 0.012f);
            // ProcSelf is the id tied to the every-4th-hit count; EveryN still decides the "golpe"
            // class.
            P("axes", 'B', "Fúria Crescente", "sk_pas_ritmo",
                "Todo 4º golpe básico que acerta deixa os seus ataques 10% mais rápidos por 4s.",
                p => { p.EveryN = 4; p.ProcSelf = "quick20"; });
            P("axes", 'C', "Caçada", "sk_pas_passo",
                "Depois de usar uma habilidade: +20% de velocidade por 2s.",
                p => p.OnSkillBuff = "rush2");
            // ---------- Cajado Flamejante: destronado ----------
            P("staff", 'A', "Brasas Vivas", "sk_pas_efeito",
                "Todo 3º ataque básico que acerta aplica queimadura (15% por segundo, 4s).",
                p => { p.EveryN = 3; p.ProcTarget = "burn"; });
            P("staff", 'B', "Mente Ardente", "sk_pas_recarga",
                "As recargas das habilidades das teclas 1 a 3 ficam 6% mais curtas.",
                p => p.CdMul = 0.94f);
            // Icd 60 shows as "espera de 60 s" in PassiveModelName.
            P("staff", 'C', "Fênix", "sk_pas_escudo",
                "Ao cair abaixo de 30% da vida: cura 0,6% da vida por segundo por 5s (uma vez a cada 60s).",
                p => { p.LowHpAt = 0.3f; p.LowHpBuff = "secondwind"; p.Icd = 60f; });
            // ---------- Cajado Glacial: congeladora ----------
            P("frost", 'A', "Toque Gélido", "sk_pas_efeito",
                "Todo 3º ataque básico que acerta deixa o alvo 30% mais lento por 2,5s.",
                p => { p.EveryN = 3; p.ProcTarget = "crippled30"; });
            P("frost", 'B', "Estilhaçar", "sk_pas_controle",
                "+3% de dano contra alvos lentos, presos, atordoados ou silenciados.",
                p => p.VsControl = 0.03f);
            P("frost", 'C', "Calma Glacial", "sk_pas_recarga",
                "As recargas das habilidades das teclas 1 a 3 ficam 2,5% mais curtas.",
                p => p.CdMul = 0.975f);
            // ---------- Cajado Arcano: bruxa antiga ----------
            P("occult", 'A', "Sifão", "sk_pas_sangue",
                "3% do dano que você causa volta como vida.",
                p => p.Leech = 0.03f);
            // A low-health damage bonus is still classed "vida", because only EveryN and the skill
            // triggers are checked before LowHpAt.
            P("occult", 'B', "Preço de Sangue", "sk_pas_abate",
                "Ao cair abaixo de 50% da vida: +8% de dano por 6s (uma vez a cada 20s).",
                p => { p.LowHpAt = 0.5f; p.LowHpBuff = "fury15"; p.Icd = LakeR; });
            P("occult", 'C', "Ecos da Maldição", "sk_pas_efeito",
                "Todo 6º ataque básico que acerta aplica decomposição (22% por segundo, 5s).",
                p => { p.EveryN = 6; p.ProcTarget = "decay"; });
            // ---------- Cajado Viçoso: herdeira verde ----------
            P("life", 'A', "Seiva Abundante", "sk_pas_cura",
                "+7% de cura feita pelas suas habilidades.",
                p => p.HealOut = 1.07f);
            P("life", 'B', "Casca Viva", "sk_pas_escudo",
                "Ao cair abaixo de 30% da vida: recebe 20% menos dano por 4s (uma vez a cada 45s).",
                p => { p.LowHpAt = 0.3f; p.LowHpBuff = "steel"; p.Icd = 45f; });
            // ProcMult 1.08 is the +8% in the text.
            P("life", 'C', "Flor de Espinhos", "sk_pas_golpe",
                "Todo 3º ataque básico que acerta causa +8% de dano.",
                p => { p.EveryN = 3; p.ProcMult = 1.08f; });
        }
        // Preço de uma roupa. Sem preço próprio, vale 5000.
        public static int SkinPrice(SkinDef s)
        {
            // A null skin costs 0 rather than the default price.
            if (s == null) return 0;
            // Any Price of zero or below, not just zero, falls back to 5000.
            return s.Price > 0 ? s.Price : 5000;
        }
        // Uma roupa de facção só veste a própria facção; roupas neutras servem a todas.
        public static bool SkinAllowed(SkinDef s, int faction) => s != null && (s.Faction == 0 || s.Faction == faction);
    }
}
