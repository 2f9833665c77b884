/*
 * Runs a scripted end-to-end effects scenario for one faction. It creates an account and a
 * character through EntryUi, enters the world, and grants weapon mastery and T1 plate through chat
 * commands. It then runs each weapon family's basic attack and four skills, followed by a
 * dedicated state pass, a mob step and a world step, with TIDES_FX_ONLY able to narrow these.
 * Results go through Check and lines, and each exit of FxRun calls Finish. Network handlers and
 * the fxAlive flag for FxKeepAlive are set up before combat and torn down after the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        IEnumerator FxRun()
        {
            // The scenario suffix picks the faction. A name ending in "elf" uses faction 2, zone
            // "bosque" and FxElf, and anything else uses faction 1, "costa" and FxPirate. fams[0]
            // is the starting weapon handed to AutoCreate.
            bool elf = scenario.EndsWith("elf");
            fxFaction = elf ? 2 : 1;
            fxZone = elf ? "bosque" : "costa";
            string[] fams = elf ? FxElf : FxPirate;
            fxBase = fams[0];
            // Unity's integer Random.Range excludes the maximum, so the suffix runs from 1000 to
            // 9998 and repeated runs get a fresh account name.
            string user = "TFxc" + UnityEngine.Random.Range(1000, 9999);
            EntryUi entry = game.GetComponent<EntryUi>();
            yield return new WaitForSeconds(CidCell);

            entry.Submit(true, user, "teste123", null, null);
            yield return Until(() => net.Connected, 10f);
            Check(net.Connected, "criar conta e conectar");
            // Every later step talks to the server, so a failed connection ends the run here.
            if (!net.Connected)
            {
                Finish();
                yield break;
            }

            entry.AutoCreate("Efx" + UnityEngine.Random.Range(100, 999), fxFaction, fxBase);
            yield return Until(FxCharReady, 8f);
            yield return new WaitForSeconds(0.5f);
            // char_select goes out only after the character exists and a short pause. World entry
            // may take up to 60 s, and the state is checked again after a 3 s settle.
            net.Send("char_select", null, 0, 0, null, null, default(Vector3));
            yield return Until(() => game.State == Game.St.World, 60f);
            yield return new WaitForSeconds(3f);
            if (game.State != Game.St.World)
            {
                Check(false, "entrar no mundo com o personagem de " + Fac.Short(fxFaction));
                Finish();
                yield break;
            }

            Pc.BotControl = true;
            Cursor.lockState = CursorLockMode.None;
            Qa("/hour 11");

            List<string> parts = fams.Concat(new[] { "estados", "monstros", "mundo" }).ToList();
            // The filter splits on comma, semicolon or space, then lowercases and deduplicates.
            // For example "Estados, mundo" gives ["estados", "mundo"]. An empty or unset variable
            // means every part runs.
            List<string> only = (Environment.GetEnvironmentVariable("TIDES_FX_ONLY") ?? "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant())
                .Distinct()
                .ToList();
            foreach (string part in only)
            {
                // An unknown name fails a check but does not stop the run; it is simply never
                // picked.
                if (!parts.Contains(part))
                    Check(false, "TIDES_FX_ONLY: parte desconhecida \"" + part + "\" (neste cenário: " + string.Join(", ", parts) + ")");
            }
            bool all = only.Count == 0;
            List<string> picked = only.Where(parts.Contains).ToList();
            if (!all)
                lines.Add("INFO TIDES_FX_ONLY limita o cenário a: " + (picked.Count > 0 ? string.Join(", ", picked) : "nada (nenhuma parte conhecida)"));
            bool doStates = all || picked.Contains("estados");
            bool doMobs = all || picked.Contains("monstros");
            bool doWorld = all || picked.Contains("mundo");
            // Zone travel is needed for any family, state or mob work. With TIDES_FX_ONLY=mundo
            // all four terms are false, so the zone block is skipped and only FxWorld runs.
            bool inZone = all | doStates | doMobs || picked.Any(x => fams.Contains(x));

            // Mastery and armor are granted before travel. The plates are equipped later by
            // looking up their inventory index.
            foreach (WeaponFamily w in GameData.Weapons.Values)
            {
                if (w.Faction == fxFaction)
                    Qa("/mastery " + w.Id + " 60");
            }
            foreach (string slot in GameData.ArmorSlots)
                Qa("/give a_plate_" + slot + "_t1 1");

            // These subscriptions and fxAlive stay in place across all steps and are undone
            // together at the end, before Finish.
            net.OnEvent += SkOnEvent;
            net.OnEvent += FxOnEvent;
            net.OnTick += FxOnTick;
            fxAlive = true;
            StartCoroutine(FxKeepAlive());

            if (inZone)
            {
                yield return Go(fxZone);
                // inZone is recomputed from the zone actually loaded, so combat steps are skipped
                // if travel failed, while FxWorld can still run.
                inZone = game.LoadedZone == fxZone && game.State == Game.St.World;
                Check(inZone, "ir para " + GameData.Zones[fxZone].Name + " (zona de combate da facção: monstros T1 e T2, sem PvP)");
            }

            if (inZone)
            {
                Qa("/hour 11");
                yield return new WaitForSeconds(0.8f);
                foreach (string piece in GameData.ArmorSlots)
                {
                    // The index is searched fresh for each slot. A piece absent from the inventory
                    // is not equipped, but the pause still happens.
                    int idx = net.Self.Inv.FindIndex(i => i.Id == "a_plate_" + piece + "_t1");
                    if (idx >= 0)
                        net.Send("equip", null, idx, 0, null, null, default(Vector3));
                    yield return new WaitForSeconds(0.6f);
                }
                Check(GameData.Weapons.Values.Where(w => w.Faction == fxFaction).All(FxMastered),
                    "maestria 60 em todas as armas de " + Fac.Short(fxFaction) + " (as 4 habilidades de cada uma liberadas, inclusive as dos ramos)");
                lines.Add("INFO personagem com o conjunto de placas: vida " + net.Self.MaxHp + ", armadura " + net.Self.Armor
                    + ", dano × " + net.Self.DmgMul.ToString("0.000") + ", recarga × " + net.Self.CdMul.ToString("0.000"));
                fxSolo = SkSolo.Where(FxSoloFits).ToList();

                foreach (string famId in fams)
                {
                    WeaponFamily fam = GameData.Weapons[famId];
                    // A family counts as full when everything runs or it is named in the filter;
                    // full runs the basic attack and all four skills. Otherwise, with "estados"
                    // picked, only skills that pass FxAppliesState run. For example,
                    // TIDES_FX_ONLY=estados skips basic attacks and any family with no
                    // state-applying skill.
                    bool full = all || picked.Contains(famId);
                    bool statesOnly = !full && doStates && fam.Skills.Any(FxAppliesState);
                    if (!full && !statesOnly)
                        continue;
                    yield return FxRevive();
                    yield return FxEquip(famId);
                    WeaponFamily cur = Pc.Weapons.Fam;
                    // Skipped when equipping did not yield the requested family or it has fewer
                    // than four skills, because the loop below indexes skills 0 to 3.
                    if (cur == null || cur.Id != famId || cur.Skills == null || cur.Skills.Length < 4)
                        continue;
                    if (full)
                    {
                        yield return FxBasic(cur);
                        yield return new WaitForSeconds(0.3f);
                    }
                    for (int k = 0; k < 4; k++)
                    {
                        if (!full && !FxAppliesState(cur.Skills[k]))
                            continue;
                        yield return FxRevive();
                        yield return FxSkill(cur, k);
                    }
                }

                // This passes when at least one skill ran, or when no family was selected at all.
                // Only a full run prints the expected total, for example 3 families give 12.
                Check(fxSkillsRan > 0 || !all && !picked.Any(x => fams.Contains(x)),
                    "habilidades disparadas pelo caminho real: " + fxSkillsRan + (all ? " de " + (fams.Length * 4) : ""));
                if (fxStatesApplied > 0)
                {
                    // This is compared only when skills applied some body-effect state, so a run
                    // with none adds no check.
                    Check(fxStatesSeen == fxStatesApplied,
                        "protocolo dos estados: " + fxStatesSeen + " de " + fxStatesApplied
                        + " estados com efeito de corpo aplicados pelas habilidades chegaram ao cliente em Ent.B"
                        + (fxStatesMissing.Count > 0 ? " (faltaram: " + string.Join(", ", fxStatesMissing) + ")" : ""));
                }
                if (doStates)
                    yield return FxStatesPass();
                if (doMobs)
                    yield return FxMobs();
            }

            if (doWorld)
                yield return FxWorld();

            fxAlive = false;
            net.OnEvent -= SkOnEvent;
            net.OnEvent -= FxOnEvent;
            net.OnTick -= FxOnTick;
            if (skDoll)
                Destroy(skDoll);
            Check(!fxDied, "o personagem sobreviveu ao cenário (fora a morte de propósito da etapa dos monstros)");
            string[] kinds = { "fx", "dmg", "debuff", "buff", "heal", "die", "matk", "mskill", "loot", "lvl" };
            // Each count scans the whole event log from index 0, so it covers every step of the
            // run.
            lines.Add("INFO eventos do servidor registrados: " + string.Join(", ", kinds.Select(k => k + " " + SkEvents(0, k).Count())));
            lines.Add("INFO fotos tiradas: " + shot + " (pasta " + dir + ")");
            Finish();
        }

        /// <summary>
        /// For each FxMobStates entry, the state is put on a calm mob with /mbuff and the entry at
        /// the same index of FxSelfStates on the player with /buff. Both are photographed, and
        /// arrival is checked through fxSeenB and fxSelfBuff. Self states beyond FxMobStates.Length
        /// are never applied.
        /// </summary>
        IEnumerator FxStatesPass()
        {
            lines.Add("INFO estados: a câmera de fora usa um boneco à parte (o jogo é em primeira pessoa e o próprio jogador não tem corpo no mundo). Os efeitos de estado do próprio jogador ficam presos ao jogador real, na versão reduzida aos pés, e saem na foto de fora em volta do boneco; por garantia há também a foto em primeira pessoa olhando para baixo (estado_<id>_eu). A versão de tamanho cheio, a que os outros jogadores veem em mim, só com um segundo cliente.");
            EntityView mob = null;
            int mobTried = 0, mobSeen = 0, selfTried = 0, selfSeen = 0;
            List<string> missing = new List<string>();
            CultureInfo inv = CultureInfo.InvariantCulture;

            for (int n = 0; n < FxMobStates.Length; n++)
            {
                yield return FxRevive();
                string st = FxMobStates[n];
                string self = n < FxSelfStates.Length ? FxSelfStates[n] : null;

                // A usable mob is reused across iterations. Otherwise each SkCalm key is tried in
                // order, with a teleport and a wait of up to CidCell when the mob is not already
                // visible.
                if (!SkUsable(mob))
                {
                    mob = null;
                    foreach (string key in SkCalm)
                    {
                        mob = SkFind(key);
                        if (!mob)
                        {
                            Qa("/tp " + key);
                            yield return new WaitForSeconds(1.4f);
                            yield return Until(() => (mob = SkFind(key)) != null, CidCell);
                        }
                        if (mob)
                            break;
                    }
                    if (!mob)
                        lines.Add("INFO estados: nenhum monstro comum calmo vivo (" + string.Join(", ", SkCalm) + ") para receber \"" + st + "\"");
                }

                int id = 0;
                string who = "ninguém";
                if (mob)
                {
                    id = mob.Id;
                    who = mob.Name + " #" + id;
                    yield return SkPlace(mob, 10f);
                }

                // The view is fetched again by id after placement. State 4 is the state that
                // Kill counts as killed.
                EntityView target = id != 0 ? game.Entities.Get(id) : null;
                float t0 = Time.time;
                int ev0 = skEvs.Count;
                // The /mbuff radius is the flat distance to the target plus CidCell. The invariant
                // culture keeps a '.' decimal separator whatever the machine locale.
                if (target && target.State != 4)
                {
                    mobTried++;
                    float range = SkFlat(target.transform.position, Pc.transform.position) + CidCell;
                    Qa("/mbuff " + st + " " + range.ToString("0.0", inv));
                }
                else
                {
                    // Zeroing id makes the mob shot, the mob report and the mob part of the wait
                    // below all skip.
                    id = 0;
                }
                if (self != null)
                {
                    selfTried++;
                    Qa("/buff " + self);
                }
                yield return new WaitForSeconds(0.5f);

                if (self != null)
                {
                    // Pitch 62 looks down at the feet for the first-person shot. It is reset to 0
                    // before the side shot.
                    Pc.Pitch = 62f;
                    yield return new WaitForSeconds(0.12f);
                    yield return Shot("estado_" + self + "_eu");
                    Pc.Pitch = 0f;
                    yield return SkSideShot("estado_" + self + "_eu_lado", Pc.transform.position + Pc.transform.forward * 0.6f, 3.2f, true);
                }

                // The target is fetched again because the mob may have died or been removed during
                // the wait.
                target = id != 0 ? game.Entities.Get(id) : null;
                if (target && target.State != 4)
                    yield return SkSideShot("estado_" + st, target.transform.position, 3.4f, true);
                yield return new WaitForSeconds(0.25f);

                if (id != 0)
                {
                    bool evSeen = SkEvents(ev0, "debuff").Any(e => SkEvIs(e, id, st));
                    float seenAt;
                    // A sighting counts only if it is no earlier than t0 minus 0.05 s, so a record
                    // left from an earlier iteration is ignored. With t0 = 30, a seenAt of 29.97
                    // counts and 29.9 does not.
                    bool got = fxSeenB.TryGetValue(id + "|" + st, out seenAt) && seenAt >= t0 - 0.05f;
                    if (got)
                        mobSeen++;
                    else
                        missing.Add(st);
                    lines.Add("INFO estado " + st + " (" + GameData.Buffs[st].Name + ") em " + who
                        + ": evento \"debuff\" " + (evSeen ? "sim" : "NÃO")
                        + "; Ent.B recebido pelo cliente " + (got ? "com \"" + st + "\"" : "SEM \"" + st + "\"")
                        + "; efeito de corpo na tabela: " + (FxBody(st) ? "sim" : "não"));
                }
                if (self != null)
                {
                    float seenAt;
                    bool got = fxSelfBuff.TryGetValue(self, out seenAt) && seenAt >= t0 - 0.05f;
                    if (got)
                        selfSeen++;
                    else
                        missing.Add(self + " (em mim)");
                    lines.Add("INFO estado " + self + " (" + GameData.Buffs[self].Name + ") em mim: Self.Buffs "
                        + (got ? "com \"" + self + "\"" : "SEM \"" + self + "\""));
                }

                // Waiting until the longer state duration plus 0.7 s past t0 lets both states
                // expire before the next pair. Durations 4 and 6 wait until t0 + 6.7.
                float wait = Mathf.Max(id != 0 ? GameData.Buffs[st].Dur : 0f, self != null ? GameData.Buffs[self].Dur : 0f) + 0.7f;
                yield return SkUntilT(t0 + wait, null);
            }

            // At least one mob attempt is required, while zero self attempts still pass.
            Check(mobTried > 0 && mobSeen == mobTried && selfSeen == selfTried,
                "estados (passada dedicada com /mbuff e /buff): " + mobSeen + " de " + mobTried
                + " estados chegaram em Ent.B do monstro e " + selfSeen + " de " + selfTried + " buffs chegaram em Self.Buffs"
                + (missing.Count > 0 ? " (faltaram: " + string.Join(", ", missing) + ")" : ""));
            Qa("/heal");
        }

        /// <summary>
        /// Teleports to the mob's spot and waits up to 8 s for its view. It then fires basic
        /// attacks until the mob reaches State 4 or the timeout runs out, healing below half HP and
        /// taking one optional shot after 1.2 s.
        /// </summary>
        IEnumerator Kill(string mobId, float timeout, string shotName)
        {
            Qa("/tp " + mobId);
            yield return new WaitForSeconds(1.6f);
            EntityView m = null;
            yield return Until(() => (m = SkFind(mobId)) != null, 8f);
            if (!m)
            {
                Check(false, "encontrar " + mobId);
                yield break;
            }

            // Standoff distance is 2.4 m for melee, 11 m for "bomb" and 9 m for other ranged
            // families.
            float range = Pc.Weapons.Fam.Melee ? 2.4f : Pc.Weapons.Fam.Id == "bomb" ? 11f : 9f;
            yield return TeleportNear(m.transform.position, range);
            float t = 0f;
            bool shotTaken = false;
            int id = m.Id;

            while (t < timeout && m && m.State != 4)
            {
                float dist = Vector3.Distance(m.transform.position, Pc.transform.position);
                // The player is repositioned if it is more than 6 m beyond the standoff distance,
                // or more than 3.2 m away with a melee weapon.
                if (dist > range + 6f || Pc.Weapons.Fam.Melee && dist > 3.2f)
                    yield return TeleportNear(m.transform.position, range);
                // For "bomb" the aim point is 0.5 m below the mob's center.
                Face(m.Center + (Pc.Weapons.Fam.Id == "bomb" ? Vector3.down * 0.5f : Vector3.zero));
                Pc.Weapons.FireRequest = "b";
                if (net.Self.Hp < net.Self.MaxHp * 0.5f)
                    Qa("/heal");
                if (!shotTaken && shotName != null && t > 1.2f)
                {
                    shotTaken = true;
                    yield return Shot(shotName);
                }
                // Only the frame's deltaTime is added, so time spent inside Shot does not count
                // toward the timeout.
                t += Time.deltaTime;
                yield return null;
                // A destroyed view is looked up again by id. If none is found, the loop ends and
                // the check below treats the mob as killed.
                if (!m)
                    m = game.Entities.Get(id);
            }

            Check(!m || m.State == 4, "matar " + mobId + " com " + Pc.Weapons.Fam.Name);
            if (m && m.State != 4)
            {
                Info("matar " + mobId + ": alvo vivo " + m.Hp + "/" + m.MaxHp
                    + " a " + Vector3.Distance(m.transform.position, Pc.transform.position).ToString("0.0")
                    + " m; jogador " + net.Self.Hp + "/" + net.Self.MaxHp + (net.Self.Dead ? " MORTO" : ""));
            }
            // Revive runs whether or not the kill succeeded, so the next step starts from a living
            // character.
            yield return Revive("matar " + mobId);
        }
    }
}
