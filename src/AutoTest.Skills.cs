/*
 * Runs an automated skill scenario. It creates an account and a bow character and enters the
 * world. Staff and frost mastery and one cloth T1 piece per armor slot are granted through QA
 * commands before the run moves to "bosque". For each of the staff and frost families it equips
 * the family and casts its four skills, judging each cast from server events recorded after a mark
 * in skEvs. SkillsRun hooks SkOnEvent and starts SkKeepAlive before the skill loop and unhooks it
 * afterwards. SkLine and SkVolley place the targets, cast through SkCast, take timed screenshots
 * and then check the damage, debuff and volley events.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that drives the whole scenario; each early exit calls Finish() before yield
        /// break, so the run always reports.
        /// </summary>
        IEnumerator<object> SkillsRun()
        {
            EntryUi entry = game.GetComponent<EntryUi>();
            int createDone = 2;
            // A random suffix gives each run its own account name; Random.Range with ints excludes
            // the upper bound, so the suffix runs from 1000 to 9998.
            string skName = "TSkl" + UnityEngine.Random.Range(1000, 9999);
            yield return new WaitForSeconds(CidCell);
            entry.Submit(true, skName, "teste123");
            // Until waits up to 10 s; the result is recorded by Check and the run stops here if
            // the connection never came up.
            yield return Until(() => net.Connected, 10f);
            Check(net.Connected, "criar conta e conectar");
            if (!net.Connected) { Finish(); yield break; }
            entry.AutoCreate("Skl" + UnityEngine.Random.Range(100, 999), createDone, "bow");
            // char_select is sent only after the character list has at least one entry, plus a
            // short pause.
            yield return Until(() => net.Chars.Count > 0, 8f);
            yield return new WaitForSeconds(0.5f);
            net.Send("char_select");
            // Until can return on timeout, so the world state is checked again after the 3 s
            // settle before anything else is done.
            yield return Until(() => game.State == Game.St.World, 60f);
            yield return new WaitForSeconds(3f);
            if (game.State != Game.St.World) { Check(false, "entrar no mundo com o personagem élfico"); Finish(); yield break; }
            Pc.BotControl = true;
            Cursor.lockState = CursorLockMode.None;
            // QA commands set the hour, raise both families to mastery 60 and give one cloth T1
            // piece for every slot in GameData.ArmorSlots.
            Qa("/hour 11");
            Qa("/mastery staff 60");
            Qa("/mastery frost 60");
            foreach (string slot in GameData.ArmorSlots) Qa("/give a_cloth_" + slot + "_t1 1");
            yield return Go("bosque");
            Check(game.LoadedZone == "bosque" && game.State == Game.St.World, "ir para o Bosque de Sylva (monstros T1 e T2, sem PvP)");
            if (game.LoadedZone != "bosque") { Finish(); yield break; }
            // The hour is sent again after the zone change.
            Qa("/hour 11");
            yield return new WaitForSeconds(0.8f);
            // conjunto de tecido completo; TIDES_SKILLS limita a habilidades (por exemplo "staff_3,frost_3,frost_4")
            foreach (string slot in GameData.ArmorSlots)
            {
                string piece = slot;
                // Each piece is found by id in the live inventory; a missing piece is skipped
                // without a failure, and the 0.7 s gap spaces out the equip requests.
                int slotInv = net.Self.Inv.FindIndex(i => i.Id == "a_cloth_" + piece + "_t1");
                if (slotInv >= 0) net.Send("equip", null, slotInv);
                yield return new WaitForSeconds(0.7f);
            }
            Check(net.Self.MasteryOf("staff") >= 60 && net.Self.MasteryOf("frost") >= 60, "maestria 60 no Cajado de Fogo e no Cajado de Gelo (as 4 habilidades de cada um liberadas)");
            lines.Add("INFO personagem com o conjunto de tecido: recarga × " + net.Self.CdMul.ToString("0.000") + ", dano × " + net.Self.DmgMul.ToString("0.000") + ", vida " + net.Self.MaxHp);
            // Every valid filter tag is a SkKinds key plus 1 to 4, for example "staff_1" through
            // "staff_4".
            List<string> allTags = AutoTest.SkKinds.Keys.SelectMany(f => Enumerable.Range(1, 4).Select(i => f + "_" + i)).ToList();
            // TIDES_SKILLS splits on comma, semicolon or space, drops empty entries and lowercases
            // them, so "staff_3, FROST_4" becomes staff_3 and frost_4; unset gives an empty list,
            // meaning no filter.
            List<string> only = (System.Environment.GetEnvironmentVariable("TIDES_SKILLS") ?? "").Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().ToLowerInvariant()).ToList();
            // Unknown entries are reported as failures but do not stop the run.
            foreach (string o in only)
                if (!allTags.Contains(o))
                    Check(false, "TIDES_SKILLS: habilidade desconhecida \"" + o + "\" (use " + string.Join(", ", allTags) + ")");
            if (only.Count > 0)
                lines.Add("INFO TIDES_SKILLS limita o cenário a: " + string.Join(", ", only));
            // The event hook, the skAlive flag and the keep-alive coroutine stay active for the
            // whole skill loop and are undone together once it ends.
            net.OnEvent += SkOnEvent;
            skAlive = true;
            StartCoroutine(SkKeepAlive());
            int tested = 0;
            foreach (string fam in new[] { "staff", "frost" })
            {
                // A family is skipped when the filter names none of its skills.
                if (only.Count > 0 && !only.Any(o => o.StartsWith(fam + "_"))) continue;
                yield return SkRevive();
                yield return SkEquip(fam);
                WeaponFamily owned = Pc.Weapons.Fam;
                // If the equipped family is not the requested one, or it has fewer than four
                // skills, the family is skipped without any Check.
                if (owned == null || owned.Id != fam || owned.Skills == null || owned.Skills.Length < 4)
                {
                    continue;
                }
                for (int key = 0; key < 4; key++)
                {
                    SkillDef sk = owned.Skills[key];
                    string kind = SkKinds[fam][key];
                    string tag = SkTags[fam][key];
                    string id = fam + "_" + (key + 1);
                    // tested counts only the skills that actually run, so a filter that matches
                    // nothing fails the final count check.
                    if (only.Count > 0 && !only.Contains(id)) continue;
                    tested++;
                    yield return SkRevive();
                    Check(sk.Kind == kind, id + " (" + sk.Name + "): tipo \"" + kind + "\" como no contrato (em GameData está \"" + sk.Kind + "\")");
                    // Before casting, waits up to 75 s for Pc.skT to reach zero or below, or for
                    // the player to die.
                    yield return Until(() => net.Self.Dead || Pc.skT <= 0f, 75f);
                    // The switch uses the contract kind, not sk.Kind, so a skill whose GameData
                    // kind differs still gets the contract's test; "field" is split by SkIsBomb,
                    // and kinds not listed run no test.
                    switch (kind)
                    {
                        case "line": yield return SkLine(sk, key, tag); break;
                        case "field": yield return SkIsBomb(sk) ? SkBomb(sk, key, tag) : SkField(sk, key, tag); break;
                        case "volley": yield return SkVolley(sk, key, tag); break;
                        case "roll": yield return SkRoll(sk, key, tag); break;
                        case "bolt": yield return SkBolt(sk, key, tag); break;
                    }
                    // A heal and a one-second pause separate consecutive skills.
                    Qa("/heal");
                    yield return new WaitForSeconds(1f);
                }
            }
            skAlive = false;
            net.OnEvent -= SkOnEvent;
            if (skDoll) Destroy(skDoll);
            // Without a filter, the message reads the count against 8, the two families times four
            // keys.
            Check(tested > 0, "habilidades testadas: " + tested + (only.Count > 0 ? " (TIDES_SKILLS = " + string.Join(",", only) + ")" : " de 8"));
            Check(!skDied && !net.Self.Dead, "o personagem sobreviveu ao cenário");
            // The totals read from index 0, so they cover every event recorded during the run.
            lines.Add("INFO eventos do servidor registrados: fx " + SkEvents(0, "fx").Count()
                + ", vol " + SkEvents(0, "vol").Count()
                + ", dmg " + SkEvents(0, "dmg").Count()
                + ", debuff " + SkEvents(0, "debuff").Count()
                + ", die " + SkEvents(0, "die").Count());
            Finish();
        }

        
        /// <summary>
        /// Tests a line skill. It checks the strip size, picks two monsters with SkPair and
        /// teleports 6 m behind monster a on the side away from b, so both lie ahead in one line.
        /// It then casts, takes shots at 0.15, 0.45 and 1.2 s after skFireT and judges the events
        /// at 1.6 s.
        /// </summary>
        IEnumerator<object> SkLine(SkillDef sk, int slot, string tag)
        {
            float baseDmg = SkBase();
            Check(Mathf.Abs(sk.Range - SkSurgeRange) < 0.01f && Mathf.Abs(sk.Width - 4f) < 0.01f,
                sk.Id + ": faixa de " + SkSurgeRange.ToString("0") + " m por "
                + 4f.ToString("0") + " m como no contrato (em GameData: alcance " + sk.Range.ToString("0.0") + " m, largura " + sk.Width.ToString("0.0") + " m)");
            lines.Add("INFO " + sk.Id + ": em GameData o golpe é de " + (sk.Mult * 100f).ToString("0")
                + "% (~" + ((int)(baseDmg * sk.Mult)).ToString() + " de dano), recarga de " + sk.Cd.ToString("0.0")
                + " s, conjuração de " + sk.Cast.ToString("0.0")
                + " s e debuff \"" + (sk.TargetBuff ?? "-") + "\" (esperado: 130%, 3,0 s, 0,5 s e \"frostsurge\")");
            // SkPair receives 115% of the expected hit; for example, a base of 100 and a Mult of
            // 1.3 gives 149.5.
            yield return SkPair(baseDmg * sk.Mult * 1.15f);
            EntityView a = skA, b = skB;
            if (!a || !b) { Check(false, sk.Id + ": achar dois monstros vivos a ~6 m um do outro"); yield break; }
            int ida = a.Id, idb = b.Id;
            string aName = a.Name + " #" + ida, bName = b.Name + " #" + idb;
            Vector3 ga = a.transform.position, gb = b.transform.position;
            // away points from b to a on the ground plane. into lies 6 m beyond a, and its height
            // comes from the ground plus 0.2. If both monsters share an XZ position, Normalize
            // yields zero and into falls on a.
            Vector3 away = ga - gb; away.y = 0; away.Normalize();
            Vector3 into = ga + away * 6f;
            into.y = ZoneRuntime.GroundY(into.x, into.z, ga.y + CidCell) + 0.2f;
            float dist = SkFlat(ga, gb);
            Pc.Teleport(into);
            Qa("/heal");
            yield return new WaitForSeconds(0.4f);
            Vector3 la = ga + Vector3.up, lb = gb + Vector3.up;
            // The aim averages points 7 m ahead of each monster's current facing, taken from their
            // original positions raised one unit; it falls back to their midpoint when either is
            // gone or the connection drops.
            System.Func<Vector3> aim = () => net.Connected && skA && skB
                ? (la + game.Entities.Get(ida).transform.forward * 7f
                    + lb + game.Entities.Get(idb).transform.forward * 7f) * 0.5f
                : (la + lb) * 0.5f;
            // mark is the event count before the cast; every SkEvents(mark, ...) query below sees
            // only events that arrived after it.
            int mark = skEvs.Count;
            yield return SkCast(slot, aim, tag + "_preparo");
            Check(SkOnCd(slot), SkCastText(sk, slot));
            // Without a fire, only the cooldown check above is recorded.
            if (!skFired) yield break;
            string descA = Describe(a), descB = Describe(b);
            // front is the middle of the strip from the fire position, lifted 0.6; formation falls
            // back to it when a monster is missing.
            Vector3 front = skFirePos + skFireDir * (sk.Range * 0.5f) + Vector3.up * 0.6f;
            // Follows the live midpoint of the two monsters, using the ground height there plus
            // 0.5.
            System.Func<Vector3> formation = () => net.Connected && skA && skB
                ? new Vector3((game.Entities.Get(ida).transform.position.x + game.Entities.Get(idb).transform.position.x) * 0.5f,
                    ZoneRuntime.GroundY((game.Entities.Get(ida).transform.position.x + game.Entities.Get(idb).transform.position.x) * 0.5f,
                        (game.Entities.Get(ida).transform.position.z + game.Entities.Get(idb).transform.position.z) * 0.5f, front.y + 3f) + 0.5f,
                    (game.Entities.Get(ida).transform.position.z + game.Entities.Get(idb).transform.position.z) * 0.5f)
                : front;
            yield return SkUntilT(skFireT + 0.15f, formation);
            yield return Shot(tag + "_disparo");
            yield return SkUntilT(skFireT + 0.45f, formation);
            yield return Shot(tag + "_meio");
            yield return SkSideShot(tag + "_lado", skFirePos + skFireDir * sk.Range, sk.Range * 0.5f + 6f, false);
            yield return SkUntilT(skFireT + 1.2f, formation);
            yield return Shot(tag + "_depois");
            yield return SkUntilT(skFireT + 1.6f, formation);
            // The fx event and hitCount are filtered by skill id, while the per-monster damage
            // lists take any damage event on that monster.
            SkEv fx = SkEvents(mark, "fx").FirstOrDefault(e => e.S == sk.Id);
            var ptsA = SkEvents(mark, "dmg").Where(e => e.A == ida).ToList();
            var ptsB = SkEvents(mark, "dmg").Where(e => e.A == idb).ToList();
            bool slowA = SkEvents(mark, "debuff").Any(e => e.A == ida && e.S == SkSurgeBuff);
            bool slowB = SkEvents(mark, "debuff").Any(e => e.A == idb && e.S == SkSurgeBuff);
            int hitCount = SkEvents(mark, "dmg").Where(e => e.S == sk.Id).Select(e => e.A).Distinct().Count();
            int slowCount = SkEvents(mark, "debuff").Where(e => e.S == SkSurgeBuff).Select(e => e.A).Distinct().Count();
            SkEv debuff = SkEvents(mark, "debuff").FirstOrDefault(e => e.S == SkSurgeBuff);
            Check(fx != null, sk.Id + ": o servidor aceitou o disparo (evento \"fx\"" + (fx != null
                ? ", ponta da faixa a " + SkFlat(fx.P, skFirePos + skFireDir * sk.Range).ToString("0.0") + " m da ponta mirada" : "") + ")");
            Check(ptsA.Count > 0 && ptsB.Count > 0, sk.Id + ": os dois monstros em linha levaram o golpe (" + aName + ", " + descA + ": "
                + (ptsA.Count > 0 ? ptsA[0].B + " de dano" : "nada") + "; " + bName + ", " + descB + ": "
                + (ptsB.Count > 0 ? ptsB[0].B + " de dano" : "nada") + ")");
            Check(slowA && slowB, sk.Id + ": os dois receberam a lentidão (debuff frostsurge: " + (slowA ? "sim" : "não") + " e " + (slowB ? "sim" : "não") + ")");
            // Exactly one damage event per monster is required, so a repeated hit on either one
            // fails this check.
            Check(ptsA.Count == 1 && ptsB.Count == 1, sk.Id + ": cada monstro leva um golpe só (" + ptsA.Count + " e " + ptsB.Count + " golpes)");
            lines.Add("INFO " + sk.Id + ": monstros escolhidos a " + dist.ToString("0.0")
                + " m um do outro (posições acima medidas no disparo, depois de eles andarem na conjuração); a faixa acertou " + hitCount
                + " monstro(s) e deixou " + slowCount + " lento(s)"
                + (debuff != null ? " por " + (debuff.B / 1000f).ToString("0.0") + " s" : ""));
        }

        /// <summary>
        /// Tests a channelled volley skill on one target placed 10 m away. It tracks the target
        /// while casting and takes screenshots near the first impact, at mid-channel and around a
        /// later volley. It checks the count and time spread of "vol" events, the damage to the
        /// target and that no volley lands after the channel.
        /// </summary>
        IEnumerator<object> SkVolley(SkillDef sk, int slot, string tag)
        {
            float baseDmg = SkBase();
            // The duration is at least 0.5 s. With dur 3 and Tick 0.5 the count is floor(6 + 0.01)
            // + 1 = 7; the 0.01 keeps a quotient like 5.9999 at 6. A Tick of 0 gives 1.
            float dur = Mathf.Max(0.5f, sk.Dur);
            int waves = sk.Tick > 0f ? Mathf.FloorToInt(dur / sk.Tick + 0.01f) + 1 : 1;
            // SkAcquire receives the total expected damage plus a margin; for example, base 100, 7
            // waves and TickMult 0.3 give 100 × 2.7 × 1.1 = 297.
            yield return SkAcquire(baseDmg * (waves * sk.TickMult + 0.6f) * 1.1f);
            EntityView m = skTarget;
            if (!m) { Check(false, sk.Id + ": achar um monstro vivo para servir de alvo"); yield break; }
            int mid = m.Id;
            string mName = m.Name + " #" + mid;
            yield return SkPlace(m, 10f);
            // last keeps the latest aim point; it updates only while the target exists and its
            // State is not 4, so the aim holds still otherwise.
            Vector3 last = m ? m.Center : Pc.transform.position + Pc.transform.forward * 10f;
            System.Func<Vector3> aim = () =>
            {
                if (m && m.State != 4) last = m.Center;
                return last;
            };
            System.Func<int> volleys = () => SkEvents(skEvs.Count, "vol").Count();
            int hpBefore = SkHp(mid);
            int mark = skEvs.Count;
            volleys = () => SkEvents(mark, "vol").Count(e => e.S == sk.Id);
            yield return SkCast(slot, aim, tag + "_preparo");
            Check(SkOnCd(slot), SkCastText(sk, slot));
            if (!skFired) yield break;
            // t0 is taken once the fx event arrives, or after CidCell seconds if it never does.
            yield return Until(() => SkEvents(mark, "fx").Any(e => e.S == sk.Id), CidCell);
            float t0 = Time.time;
            yield return SkUntilT(t0 + 0.1f, aim);
            yield return Shot(tag + "_disparo");
            // Keeps facing the target for up to 0.9 s or until two volleys have arrived.
            while (Time.time < t0 + 0.9f && volleys() < 2)
            {
                Face(aim());
                yield return null;
            }
            yield return SkUntilT(Time.time + 0.35f, aim);
            // The impact shot centres on the last volley's position snapped to the ground, or on
            // the target when no volley exists yet.
            Vector3 impact = m && m.State != 4 ? m.transform.position : last;
            SkEv lastVol = SkEvents(mark, "vol").LastOrDefault(e => e.S == sk.Id);
            if (lastVol != null)
                impact = new Vector3(lastVol.P.x, ZoneRuntime.GroundY(lastVol.P.x, lastVol.P.z, Pc.transform.position.y + 3f), lastVol.P.z);
            yield return SkSideShot(tag + "_impacto", impact, sk.Radius + 3f, true);
            yield return SkUntilT(t0 + dur * 0.5f, aim);
            yield return Shot(tag + "_meio");
            yield return SkSideShot(tag + "_lado", last, 9f, false);
            int seen = volleys();
            // Waits for the next volley, or until 0.15 s before the channel ends, so the second
            // side shot catches a fresh impact.
            while (Time.time < t0 + dur - 0.15f && volleys() == seen)
            {
                Face(aim());
                yield return null;
            }
            yield return SkUntilT(Time.time + 0.08f, aim);
            yield return SkSideShot(tag + "_lado2", last, 9f, false);
            yield return SkUntilT(t0 + dur + 0.9f, aim);
            SkEv fx = SkEvents(mark, "fx").FirstOrDefault(e => e.S == sk.Id);
            List<SkEv> vols = SkEvents(mark, "vol").Where(e => e.S == sk.Id).ToList();
            // spread is the time from the first to the last volley; with a single volley it stays
            // 0 and the spread check fails.
            float spread = vols.Count > 1 ? vols[vols.Count - 1].T - vols[0].T : 0f;
            List<SkEv> hits = SkEvents(mark, "dmg").Where(e => e.A == mid).ToList();
            int hpAfter = SkHp(mid);
            // Volleys counted between t0 + dur + 0.9 and t0 + dur + 1.9 count as late, and any
            // late one fails the spread check.
            yield return SkUntilT(t0 + dur + 1.9f, aim);
            int late = SkEvents(mark, "vol").Count(e => e.S == sk.Id) - vols.Count;
            Check(fx != null, sk.Id + ": o servidor aceitou o disparo (evento \"fx\")");
            // The count check asks for at most 4 volleys even when more waves are expected.
            Check(vols.Count >= Mathf.Min(4, waves), sk.Id + ": chegam várias rajadas (" + vols.Count + " eventos \"vol\"; esperadas " + waves + ")");
            Check(vols.Count >= 2 && spread >= dur * 0.5f && spread <= dur + 0.6f && late == 0,
                sk.Id + ": as rajadas se espalham pelos ~" + dur.ToString("0.0") + " s da canalização e param no fim (da primeira à última: "
                + spread.ToString("0.00") + " s; depois do fim: " + late + ")");
            Check(hits.Count >= 2 && hpAfter < hpBefore, sk.Id + ": o monstro perde vida a cada rajada (" + mName + ": " + hpBefore + " → " + hpAfter + " em " + hits.Count + " golpes)");
            lines.Add("INFO " + sk.Id + ": rajadas aos " + string.Join(" / ", vols.Select(e => (e.T - t0).ToString("0.00")))
                + " s do disparo; golpes no monstro: " + string.Join(",", hits.Select(e => e.B)));
        }
    }
}
