/*
 * Runs an automated visual test inside the game. FxSkill casts one weapon skill through the player
 * and times screenshots (cast, fire, impact, side, middle) against the events the server returns.
 * It then records one pass or fail check that sums up cooldown, damage, debuffs, buffs and
 * healing. FxHunt and FxMobs let monsters strike the player, kill them and photograph the blow and
 * the corpse. FxPortalShots photographs one portal per destination type, and FxScan indexes scene
 * transforms into landmark and light lists. All event checks read the shared skEvs log from a mark
 * taken before the action, so only events that arrive after that point are counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Tides;

public sealed partial class AutoTest : MonoBehaviour
{
    // ---- fx: as classes de arma e todas as habilidades ----

    // leva começo, meio e fim dos efeitos de cada habilidade para a sequência de fotos
    IEnumerator FxSkill(WeaponFamily wf, int slot)
    {
        WeaponSystem w = Pc.Weapons; SkillDef sk = wf.Skills[slot]; string id = sk.Id, kind = sk.Kind;
        // Shot names use a 1-based slot: slot 0 gives the family's FxTag prefix followed by "1".
        string tag = FxTag[wf.Id] + (slot + 1);
        fxSkillsRan++;
        // If another family is now equipped, the key would fire a different skill, so the run
        // fails and stops here.
        if (w.Fam == null || w.Fam.Id != wf.Id)
        {
            Check(false, id + " (" + sk.Name + "): a arma equipada não é mais " + wf.Name);
            yield break;
        }

        // A skill counts as damaging if either its direct or its tick multiplier is positive; only
        // damaging skills look for a target monster.
        bool dmgSkill = sk.Mult > 0f || sk.TickMult > 0f;
        // Arcing projectiles count as area skills because they land on a ground point rather than
        // on a body.
        bool arc = kind == "proj" && wf.Arc, area = kind == "ground" || kind == "field" || arc;
        // Delayed skills get an extra impact shot and wait up to 3 s instead of 1.2 s for the "fx"
        // event.
        bool delayed = kind == "leap" || kind == "hook" || arc || (kind == "proj" && wf.Arch == "staff");
        // When the family has no projectile speed, 20 is used for FxArcLook.
        float c = SkBase(), speed = wf.ProjSpeed > 0f ? wf.ProjSpeed : 20f;
        // hitMin is half the expected hit, and at least 1. With c = 40 and a multiplier of 1.5 it
        // is 30, so smaller damage events are not counted as this skill's hits.
        float hitMin = Mathf.Max(1f, c * Mathf.Max(sk.Mult, sk.TickMult) * 0.5f);
        EntityView m = null; int mid = 0, hp0 = 0; string mname = "ninguém";
        if (dmgSkill)
        {
            // The FxAcquire argument is the total multiplier plus one base hit, scaled by 1.1 and
            // capped at 280. With c = 40 and a total of 2 it is 132.
            yield return FxAcquire(Mathf.Min(280f, c * (GameData.SkillTotalMult(sk) + 1f) * 1.1f));
            m = skTarget;
            // hp0 is read after the move, so the baseline is the HP just before the cast.
            if (m) { mid = m.Id; mname = m.Name + " #" + mid; yield return SkPlace(m, FxDist(wf, sk)); hp0 = SkHp(mid); }
            else lines.Add("INFO " + id + ": nenhum monstro vivo por perto; a habilidade sai sem alvo (recarga e \"fx\" são conferidos, o dano não)");
        }

        // a mira e a posição: no monstro de verdade
        Vector3 f = Pc.transform.position, fwd0 = Pc.transform.forward;
        // The fallback aim point is 3.5 units ahead, placed 0.05 above the ground height sampled
        // from 3 units above the player.
        Vector3 h = f + fwd0 * 3.5f; h.y = ZoneRuntime.GroundY(h.x, h.z, f.y + 3f) + 0.05f;
        // Area skills, and projectiles with no monster, aim at a ground point instead of at body
        // height.
        bool groundAim = area || (mid == 0 && kind == "proj");
        // A monster is aimed at 55% of its height; with no monster, 1.1 is used.
        float hgt = m ? m.Height * 0.55f : 1.1f;
        // o ponto de mira acompanha o monstro a cada quadro, senão ele sai do enquadramento e perde o efeito
        Vector3 focus = m ? m.transform.position : (groundAim ? h : f + fwd0 * 8f);
        // The closure writes to the captured focus, so later closures reuse the last tracked
        // position.
        Func<Vector3> aim = () =>
        {
            // Area skills follow SkFieldPoint with a radius of at least 2, not the monster's
            // centre.
            if (m && m.State != 4) focus = area ? SkFieldPoint(m, Mathf.Max(2f, sk.Radius)) : m.transform.position;
            return arc ? FxArcLook(focus, speed)
                : (groundAim ? focus : focus + Vector3.up * hgt);
        };

        // Healing, leeching and regen ally-buff skills first drop HP to 55% of max so the heal can
        // be measured. With MaxHp 200 this is /hp 110, then the wait runs until Hp is at most 115.
        if (sk.Heal > 0f || sk.Leech > 0f || (sk.AllyBuff != null && GameData.Buffs.TryGetValue(sk.AllyBuff, out var allyDef) && allyDef.RegenPct > 0f))
        { fxHold = true; int low = Mathf.Max(1, (int)(net.Self.MaxHp * 0.55f)); Qa("/hp " + low); yield return Until(() => net.Self.Hp <= low + 5, CidCell); }
        // Events before this index belong to earlier actions; every later SkEvents(mark, …) looks
        // only at this cast.
        int mark = skEvs.Count;
        // A preparation shot is named only when the skill has a cast time.
        yield return SkCast(slot, aim, sk.Cast > 0f ? tag + "_preparo" : null);
        // Cooldown is sampled right after the cast, before the long waits that follow.
        bool cd = SkOnCd(slot);
        if (!skFired)
        {
            // This early exit skips the cleanup at the end, so the HP hold is released and HP
            // restored here.
            fxHold = false; Qa("/heal");
            Check(false, id + " (" + sk.Name + "): não saiu pela tecla " + (slot + 1)
                + " (tecla sem resposta ou conjuração interrompida três vezes; alvo: " + mname + ")"); yield break;
        }

        // t0 is the reference time for the self-buff timestamps; firePos is where a backstep side
        // shot is taken.
        float t0 = skFireT; Vector3 firePos = skFirePos;
        // Unlike aim, look does not follow the monster for area skills, so the camera stays on the
        // area centre.
        Func<Vector3> look = () => { if (!area && m && m.State != 4) focus = m.transform.position; return focus + Vector3.up * (groundAim ? 0.6f : hgt); };
        yield return SkUntilT(t0 + 0.12f, look);
        yield return Shot(tag + (wf.Melee ? "_golpe" : "_disparo"));
        // The matching "fx" event must carry this skill's id and the player's own actor id.
        Func<SkEv> got = () => SkEvents(mark, "fx").FirstOrDefault(e => e.S == id && e.A == net.MyId);
        float guard = Time.time + (delayed ? 3f : 1.2f);
        while (got() == null && Time.time < guard) { Face(look()); yield return null; }
        // With no "fx" event, ti falls back to now, so the later shot timings are still relative
        // to the wait.
        SkEv fx = got(); float ti = fx != null ? fx.T : Time.time;
        // os ataques de área centram no ponto em que a carga disse ter saído
        if (fx != null && area) { focus = new Vector3(fx.P.x, 0f, fx.P.z); focus.y = ZoneRuntime.GroundY(focus.x, focus.z, Pc.transform.position.y + 3f); }
        if (delayed) { yield return SkUntilT(ti + 0.06f, look); yield return Shot(tag + "_impacto"); }

        bool expects = !string.IsNullOrEmpty(sk.TargetBuff) || !string.IsNullOrEmpty(sk.TargetBuff2);
        if (expects && mid != 0)
        {
            Func<List<SkEv>> debs = () => SkEvents(mark, "debuff").Where(e => e.A != net.MyId).ToList();
            guard = Time.time + 0.5f; while (debs().Count == 0 && Time.time < guard) { Face(look()); yield return null; }
            // The chosen target is preferred; otherwise the first debuffed actor is used, or 0
            // when none was debuffed.
            var ar = debs(); int vid = ar.Any(e => e.A == mid) ? mid : ar.Select(e => e.A).FirstOrDefault();
            EntityView victim = vid != 0 ? game.Entities.Get(vid) : null;
            // Only states for which FxBody is true are photographed on the body; Distinct keeps
            // each name once in the shot name.
            var body = ar.Where(e => e.A == vid && FxBody(e.S)).Select(e => e.S).Distinct().ToList();
            if (victim && victim.State != 4 && body.Count > 0)
            {
                Vector3 vp = victim.transform.position;
                yield return SkUntilT(Time.time + 0.15f, look);
                yield return SkSideShot(tag + "_estado_" + string.Join("_", body), vp, 3.4f, true);
            }
        }

        // Full-circle cones (angle at least 359) use their range as the radius; other skills use
        // at least CidCell.
        float rad = kind == "cone" && sk.Angle >= 359f ? sk.Range : Mathf.Max(sk.Radius, CidCell);
        // A backstep is viewed where it fired. A skill with no monster that does not aim at the
        // ground is viewed one CidCell ahead. Everything else is viewed at focus.
        Vector3 sideAt = kind == "backstep" ? firePos : (mid == 0 && !groundAim ? Pc.transform.position + fwd0 * CidCell : focus);
        yield return SkUntilT(ti + 0.3f, look);
        // The side camera distance is half the flat distance plus the radius plus 3.5, kept
        // between 5 and 18. Distance 6 and radius 4 give 10.5.
        yield return SkSideShot(tag + "_lado", sideAt, Mathf.Clamp(SkFlat(Pc.transform.position, sideAt) * 0.5f + rad + 3.5f, 5f, 18f), false);

        // Both the self buff and the ally buff are checked. Pitch 62 looks down at the player's
        // own body for the state shots.
        foreach (string sb in new[] { sk.Buff, sk.AllyBuff }) if (FxBody(sb))
        { Pc.Pitch = 62f; yield return new WaitForSeconds(0.12f); yield return Shot(tag + "_estado_" + sb + "_eu"); yield return SkSideShot(tag + "_estado_" + sb + "_eu_lado", Pc.transform.position + Pc.transform.forward * 0.6f, 3.2f, true); }

        // Lasting effects get a later middle shot (1.3 s instead of 0.8 s) and end their wait at
        // 1.6 s instead of 1.1 s.
        bool lasting = sk.Ult || sk.Radius >= 5f || expects || sk.Buff != null || sk.AllyBuff != null || sk.Dur > 0f;
        yield return SkUntilT(ti + (lasting ? 1.3f : 0.8f), look);
        yield return Shot(tag + "_meio");
        yield return SkUntilT(ti + (lasting ? 1.6f : 1.1f), look);

        // Hits are damage events caused by the player (C) on other actors (A) that are at least
        // hitMin.
        var hits = SkEvents(mark, "dmg").Where(e => e.C == net.MyId && e.A != net.MyId).Where(e => e.B >= hitMin).ToList();
        var mDeb = SkEvents(mark, "debuff").Where(e => e.A != net.MyId).ToList();
        int heal = SkEvents(mark, "heal").Where(e => e.A == net.MyId).Sum(e => e.B);
        int cost = SkEvents(mark, "hpcost").Where(e => e.A == net.MyId).Sum(e => e.B);
        // A self buff counts only if it was recorded no earlier than 0.2 s before firing.
        bool buff = sk.Buff != null && fxSelfBuff.TryGetValue(sk.Buff, out float bt) && bt >= t0 - 0.2f;
        // The ally buff passes on either a "buff" event on the player or a recent self-buff
        // record.
        bool aBuff = sk.AllyBuff != null && (SkEvents(mark, "buff").Any(e => e.A == net.MyId && e.S == sk.AllyBuff)
                                             || (fxSelfBuff.TryGetValue(sk.AllyBuff, out float at) && at >= t0 - 0.2f));
        string mApp = "";
        // Each actor and state pair is kept once, and pairs whose actor died no later than 0.4 s
        // after the debuff are dropped.
        foreach (var e in mDeb.Where(x => FxBody(x.S)).GroupBy(x => x.A + "|" + x.S).Select(g => g.First())
                                .Where(e => !SkEvents(mark, "die").Any(d => d.A == e.A && d.T <= e.T + 0.4f)))
        {
            // A state counts as seen if fxSeenB has the same pair stamped no earlier than 0.15 s
            // before the debuff event.
            fxStatesApplied++; bool ok = fxSeenB.TryGetValue(e.A + "|" + e.S, out float at2) && at2 >= e.T - 0.15f;
            if (ok) fxStatesSeen++; else fxStatesMissing.Add(id + ":" + e.S);
            // Each state appears only once in the text, even when several monsters got it.
            if (!mApp.Contains(e.S + " ")) mApp += e.S + " " + (ok ? "sim" : "NÃO") + ", ";
        }
        // This passes when the skill deals no damage, when there was no target, or when at least
        // one hit landed.
        bool healOk = !dmgSkill || mid == 0 || hits.Count > 0;
        // Buffs lasting under 1 s are not required to be seen.
        bool buffOk = sk.Buff == null || GameData.Buffs[sk.Buff].Dur < 1f || buff;
        bool aBuffOk = sk.AllyBuff == null || aBuff;
        // Skills that do no damage but heal must produce a positive total from the heal events.
        bool aHealOk = dmgSkill || sk.Heal <= 0f || heal > 0;
        string ag = id + " (" + sk.Name + "): tecla " + (slot + 1)
            + (cd ? " entrou em recarga (" + w.CdTotal[slot].ToString("0.0") + " s)" : " NÃO entrou em recarga")
            + "; servidor " + (fx != null ? "aceitou (evento \"fx\")" : "NÃO devolveu o evento \"fx\"");
        if (dmgSkill) ag += mid == 0 ? "; sem monstro para medir o dano"
            : "; dano: " + (hits.Count > 0 ? hits.Sum(e => e.B) + " em " + hits.Select(e => e.A).Distinct().Count() + " monstro(s)"
                : "NENHUM golpe da habilidade (esperado ≥ " + (int)hitMin + ")") + " (alvo " + mname + ": " + hp0 + " → " + SkHp(mid) + ")";
        if (mDeb.Count > 0) ag += "; estados nos monstros: " + string.Join(",", mDeb.Select(e => e.S).Distinct())
            + (mApp != "" ? " (em Ent.B: " + mApp.TrimEnd(' ', ',') + ")" : "");
        else if (expects && mid != 0) ag += "; nenhum estado aplicado (esperado: " + sk.TargetBuff + (string.IsNullOrEmpty(sk.TargetBuff2) ? "" : "," + sk.TargetBuff2) + ")";
        if (sk.Buff != null) ag += "; buff em mim \"" + sk.Buff + "\": " + (buff ? "sim" : "não visto");
        if (sk.AllyBuff != null) ag += "; buff de aliado em mim \"" + sk.AllyBuff + "\": " + (aBuff ? "sim" : "NÃO");
        if (sk.Heal > 0f || sk.Leech > 0f || heal > 0) ag += "; cura em mim: +" + heal;
        if (cost > 0) ag += "; custo de vida: " + cost;
        // The check passes only when the cooldown started, the "fx" event arrived and all four
        // conditions above hold.
        Check(cd && fx != null && healOk && buffOk && aBuffOk && aHealOk, ag);
        // This releases the HP hold, restores HP and pauses briefly before the next action.
        fxHold = false; Qa("/heal"); yield return new WaitForSeconds(0.3f);
    }

    // ---- mob: o monstro me bate, morre e o corpo é fotografado ----
    IEnumerator FxHunt(EntityView m, string tag, bool away)
    {
        // The flag is reset first, so a caller reading it after any early exit sees false.
        fxHuntDead = false;
        if (!m) yield break;
        // The mark taken here limits the strike and death lookups to this hunt.
        WeaponSystem w = Pc.Weapons; int id = m.Id, mark = skEvs.Count;
        yield return SkPlace(m, 6f);
        Vector3 feet = m ? m.transform.position : Pc.transform.position + Pc.transform.forward * 6f;
        float hgt = m ? m.Height * 0.55f : 1f;
        // o monstro anda o tempo todo, o olhar segue o corpo
        Func<Vector3> look = () => { if (m && m.State != 4) feet = m.transform.position; return feet + Vector3.up * hgt; };
        float t = Time.time;
        // The "b" fire request is repeated every frame for 0.15 s while facing the monster.
        while (Time.time < t + 0.15f) { Face(look()); w.FireRequest = "b"; yield return null; }

        // In "matk" events, B is the actor that was struck and A is the attacker.
        Func<SkEv> struck = () => SkEvents(mark, "matk").FirstOrDefault(e => e.B == net.MyId);
        float guard = Time.time + 9f;
        // The wait for the monster's first strike lasts up to 9 s, or ends early if the monster is
        // gone or its State is 4.
        while (struck() == null && Time.time < guard && m && m.State != 4)
        { Face(look()); yield return null; }
        var hit = struck();
        if (hit != null)
        {
            yield return SkUntilT(hit.T + 0.1f, look);
            yield return Shot(tag + "_golpe");
            EntityView src = game.Entities.Get(hit.A);
            // The side shot centres on the attacker if it still exists, otherwise on the last
            // tracked position.
            yield return SkSideShot(tag + "_golpe_lado", src ? src.transform.position : feet, 4.5f, false);
        }
        else lines.Add("INFO " + tag + ": o monstro não me acertou em 9 s; sem foto do golpe dele");

        // The kill is attempted for up to 45 s. If the monster gets farther than 16 units, the
        // player is moved back at most once per CidCell seconds.
        guard = Time.time + 45f; float lastPlace = Time.time;
        while (Time.time < guard)
        {
            if (!m || m.State == 4 || SkEvents(mark, "die").Any(e => e.A == id)) { fxHuntDead = true; break; }
            // The hunt stops without a corpse if the player dies or the zone changes.
            if (net.Self.Dead || game.LoadedZone != fxZone) break;
            if (SkFlat(m.transform.position, Pc.transform.position) > 16f && Time.time - lastPlace > CidCell)
            { lastPlace = Time.time; yield return SkPlace(m, 6f); continue; }
            Face(look()); w.FireRequest = "b";
            yield return null;
        }
        if (!fxHuntDead) yield break;
        // The corpse spot is the last tracked position; it is also stored in fxHuntCorpse.
        Vector3 corpse = feet; fxHuntCorpse = corpse;
        if (away)
        {
            // The direction runs from the corpse toward the player, flattened. If the two stand on
            // the same spot, the reverse of the player's facing is used.
            Vector3 back = Pc.transform.position - corpse; back.y = 0f;
            if (back.sqrMagnitude < 0.01f) back = -Pc.transform.forward;
            back.Normalize();
            Vector3 dest = Pc.transform.position;
            bool took = false;
            // Seven angles around that direction are tried, each 7 units from the corpse. The
            // first free spot wins, and if none is free the first candidate is used.
            foreach (float yaw in new[] { 0f, 40f, -40f, 80f, -80f, 130f, -130f })
            {
                Vector3 c = corpse + Quaternion.Euler(0f, yaw, 0f) * back * 7f;
                c.y = ZoneRuntime.GroundY(c.x, c.z, corpse.y + 3f) + 0.2f;
                if (!took) { dest = c; took = true; }
                // A sphere of radius 0.45 at 1.1 above the spot must not touch GroundMask
                // geometry.
                if (!Physics.CheckSphere(c + Vector3.up * 1.1f, 0.45f, Game.GroundMask, QueryTriggerInteraction.Ignore))
                { dest = c; break; }
            }
            Pc.Teleport(dest);
        }
        Func<Vector3> at = () => corpse + Vector3.up * 0.6f;
        float t2 = Time.time;
        yield return SkUntilT(t2 + 0.15f, at);
        yield return Shot(tag + "_morte");
        yield return SkSideShot(tag + "_morte_lado", corpse, 3.8f, true);
    }

    IEnumerator FxMobs()
    {
        // The zone is stored so FxHunt can tell when it has changed.
        fxZone = game.LoadedZone;
        var meleeSkill = game.Family(ClassId.Warrior).Skills[0]; FxTune(meleeSkill);
        // The search argument comes from the claymore damage times the first Warrior skill's total
        // multiplier, scaled by 1.1 and capped at 280.
        yield return FxAcquire(Mathf.Min(280f, GameData.Claymore.Dmg * GameData.SkillTotalMult(meleeSkill) * 1.1f));
        EntityView found = skTarget;
        EntityView first = found ? game.Entities.Get(found.Id) : null;
        if (!first) lines.Add("INFO matk_melee: nenhum monstro do pacote por perto");
        else
        {
            int hpBefore = SkHp(first.Id);
            yield return SkPlace(first);
            yield return FxHunt(first, "matk_melee", true);
            EntityView still = game.Entities.Get(first.Id);
            // Mark 0 scans the whole event log, not only the events from this hunt.
            bool hit = SkEvents(0, "matk").Any(e => e.B == net.MyId && e.A == first.Id);
            // The state is given up to 5 s to leave "Crippled".
            yield return Until(() => net.Self.State != "Crippled", 5f);
            Check(hit && net.Self.State != "Crippled" && SkHp(first.Id) <= hpBefore, first.Name + " me bate (evento matk), não me paraliza e não me toca em hp: " + hpBefore + " → " + SkHp(first.Id));
            // The monster is removed so it does not interfere with the later steps.
            if (still) net.AdminKill(still.Id);
        }

        ZoneDef graveyard = GameData.Zones["cemiterio"]; SocDef npc = graveyard.Sockets.FirstOrDefault(s => s.Role == "npc");
        if (npc == null) lines.Add("INFO matk_wild: o \"cemiterio\" não tem um monstro selvagem de NPC de quarta linha definido");
        else
        {
            // The socket's world position is the zone origin plus its offset.
            Vector3 gp = npc.Offset + graveyard.Origin;
            // This waits until at least one entity lies 8.5 or more units from that position.
            yield return Until(() => game.Entities.All.Count(v => true) > (from v in game.Entities.All where v != null && Vector3.Distance(v.transform.position, gp) < 8.5f select v).Count());
            IEnumerable<EntityView> all = from v in game.Entities.All where v != null && Vector3.Distance(v.transform.position, gp) < 8.5f select v;
            // The monster is "listed" if any entity near the socket has an empty Server value.
            bool listed = all.Any(v => v.Server == "");
            // The last nearby entity is taken. If there is none, the socket is removed from NpcEv.
            EntityView wild = all.LastOrDefault(); if (wild == null) { NpcEv.Remove(npc); yield return null; }
            Check(wild != null && listed, (wild ? wild.Name : "nenhum monstro") + " (NPC de quarta linha) aparece na tabela de almas: " + (listed ? "sim" : "NÃO"));
            if (wild != null)
            {
                int hpBefore = SkHp(wild.Id);
                yield return SkPlace(wild);
                // The player moves away from the corpse for the photo unless the monster's
                // behavior is "coward".
                yield return FxHunt(wild, "matk_wild", wild.Behavior != "coward");
                EntityView still = game.Entities.Get(wild.Id); var strike = SkEvents(0, "matk").FirstOrDefault(e => e.B == net.MyId && e.A == wild.Id);
                // Damage taken is summed from damage events on the player that the wild monster
                // caused.
                int taken = SkEvents(0, "dmg").Where(e => e.A == net.MyId && e.C == wild.Id).Sum(e => e.B);
                // Damage to the player is required when wild.Back is positive and must be zero
                // otherwise.
                Check(strike != null && net.Self.State != "Crippled" && SkHp(wild.Id) <= hpBefore && (wild.Back > 0 ? taken > 0 : taken == 0), wild.Name + " me bate (com 1 de redução para um monstro sem α fonte), nem me paraliza nem me causa dano: " + hpBefore + " → " + SkHp(wild.Id));
                if (still) net.AdminKill(still.Id);
            }
        }

        // Four scripted encounters follow the two hunts in this order; their arguments are passed
        // through as given.
        yield return FxEvent("fx_zombie", "zombie", new[] { "sacra:confusion/regeneration", "vulnerable", "confusion" }, "matk_zombie");
        yield return FxEvent("fx_mummy", "mummy", new[] { "pierce", "slow:24:0.55", "poison" }, "matk_mummy");
        yield return FxWarDuel("fx_berserker", "zerker", new[] { "#ab9d6a", "#906d73", "#723d00" }, 62);
        yield return FxWarDuel("fx_mounted", "knight", new[] { "#ff5f34", "#00d288", "#ffee27" }, 58);
    }

    // ---- portais: uma foto por tipo de destino ----
    static string FxPortalType(PortalDef p)
    {
        // Home and back targets, and unknown zone ids, all count as "capital".
        if (p.To == "@home" || p.To == "@back" || !GameData.Zones.TryGetValue(p.To, out ZoneDef z)) return "capital";
        if (z.Pvp) return "pvp";
        // Zone kinds not listed here map to "cidade".
        return z.Kind switch { "dungeon" => "masmorra", "farm" => "fazenda", "open" => "aberta", _ => "cidade" };
    }

    IEnumerator FxPortalShots(int max)
    {
        int taken = 0;
        foreach (var it in game.Zone.Interacts.Where(x => x.Kind == "portal" && x.Portal != null).ToList())
        {
            if (taken >= max) break;
            string type = FxPortalType(it.Portal);
            // HashSet.Add returns false for a type already photographed, so each type is shot
            // once, and only new types count toward max.
            if (!fxPortalSeen.Add(type)) continue;
            Transform b = game.Zone.transform.Find("Portal " + it.Portal.Id);
            // Without a portal transform, the point 1.6 units below the interact position is used.
            Vector3 at = b ? b.position : it.Pos - Vector3.up * 1.6f;
            Vector3 c = at + (b ? b.forward : Vector3.forward) * 7f;
            c.y = ZoneRuntime.GroundY(c.x, c.z, at.y + 3f) + 0.2f;
            // A free view spot is searched instead when there is no transform, the ground step is
            // over 4 units, or the spot is blocked.
            if (!b || Mathf.Abs(c.y - at.y) > 4f || Physics.CheckSphere(c + Vector3.up * 1.1f, 0.45f, Game.GroundMask, QueryTriggerInteraction.Ignore))
                c = FxViewSpot(at + Vector3.up * 1.9f, 7f);
            Pc.Teleport(c);
            // The pauses before and after facing let the teleport and camera settle before the
            // shot.
            yield return new WaitForSeconds(0.5f);
            Face(at + Vector3.up * 1.9f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("portal_" + type);
            taken++;
            lines.Add("INFO portal_" + type + ": " + it.Portal.Id + " (" + it.Portal.Label + ") em " + game.LoadedZone);
        }
    }

    // o cenário da cena: marcos conhecidos e luzes (tochas, velas, braseiros, lanternas)
    void FxScan()
    {
        // Both maps are cleared so every scan reflects only the current scene.
        fxFound.Clear(); fxProps.Clear();
        foreach (var tr in FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            string n = tr.name;
            // Names are matched with their "(Clone)" suffix removed.
            int cut = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cut > 0) n = n.Substring(0, cut).TrimEnd();
            Dictionary<string, List<Transform>> into = null;
            // An exact landmark match wins; only non-landmarks are tested as lights.
            if (FxWorldSet.Contains(n)) into = fxFound;
            else
            {
                string low = n.ToLowerInvariant();
                if (low.Contains("torch") || low.Contains("tocha") || low.Contains("candle") || low.Contains("brazier") || low.Contains("lantern"))
                {
                    // A trailing " (n)" is stripped so that, for example, "Torch (3)" is grouped
                    // with the other torches under "Torch".
                    int sp = n.LastIndexOf(" (", StringComparison.Ordinal);
                    if (sp > 0 && n.EndsWith(")")) n = n.Substring(0, sp);
                    into = fxProps;
                }
            }
            if (into != null)
            {
                // A list is created the first time a name is seen.
                if (!into.TryGetValue(n, out var list)) into[n] = list = new List<Transform>();
                list.Add(tr);
            }
        }
    }
}
