/*
 * Scripted in-game checks for skills, music and sound effects, plus small helpers for screenshots,
 * teleporting and mouse sweeps. SkCast drives a single skill cast and records where and in which
 * direction it fired. SkBolt, SkField and SkRoll each pick targets, call SkCast, and then read the
 * event log from the index saved just before the cast. They take screenshots at fixed times after
 * the first matching "fx" event and then record Check results. SkCast shares its results with
 * these routines through the skFired, skAim, skFireT, skFirePos and skFireDir fields, so they must
 * be read right after SkCast and before another cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        // Conjura a habilidade do slot mirando onde aim() indica; até três tentativas. Tira a foto
        // de preparo na metade da conjuração e, se disparou, guarda posição e direção do disparo.
        IEnumerator SkCast(int slot, Func<Vector3> aim, string prepShot)
        {
            // The hotkey string is the slot number plus one, so slot 0 sends "1". skFired is reset
            // first so a caller never sees a result left over from an earlier cast.
            WeaponSystem w = Pc.Weapons;
            string key = (slot + 1).ToString();
            skFired = false;
            // Until is given 75 as its limit, so the condition may still be false when it returns;
            // the next line re-checks and gives up quietly if so.
            yield return Until(() => Time.time >= w.ReadyAt[slot] && !w.Casting, 75f);
            if (Time.time < w.ReadyAt[slot] || w.Casting) yield break;
            // The cooldown timestamp taken before casting is the reference: the cast counts as
            // fired only if ReadyAt[slot] later grows past it.
            float before = w.ReadyAt[slot];
            for (int attempt = 0; attempt < 3 && !skFired; attempt++)
            {
                float t = 0f;
                bool started = false;
                // Each attempt keeps sending the request and re-aiming every frame for up to 1.2
                // s, until casting begins or the cooldown moves. The cooldown check also catches
                // skills that fire with no casting phase.
                while (t < 1.2f && !started)
                {
                    skAim = aim();
                    Face(skAim);
                    // A request is sent only while idle, so a cast already running is not
                    // interrupted or queued twice.
                    if (!w.Casting) w.FireRequest = key;
                    yield return null;
                    t += Time.deltaTime;
                    started = w.Casting || w.ReadyAt[slot] > before;
                }
                if (started)
                {
                    // A null prepShot means there is nothing to capture, so it starts as already
                    // taken.
                    bool took = prepShot == null;
                    // The 8 s guard ends the wait even if Casting never clears.
                    float guard = Time.time + 8f;
                    while (w.Casting && Time.time < guard)
                    {
                        skAim = aim();
                        Face(skAim);
                        // The preparation shot is taken once, when cast progress reaches half,
                        // while aim keeps tracking on the other frames.
                        if (!took && w.Cast01 >= 0.5f)
                        {
                            took = true;
                            yield return Shot(prepShot);
                        }
                        else
                        {
                            yield return null;
                        }
                    }
                    // Clearing prepShot keeps a retry from taking the preparation shot a second
                    // time.
                    prepShot = null;
                    skFired = w.ReadyAt[slot] > before;
                }
            }
            if (skFired)
            {
                skFireT = Time.time;
                skFirePos = Pc.transform.position;
                // The fire direction is the camera forward flattened onto the ground plane. If the
                // camera looks almost straight down (squared length 0.0001 or less), the body
                // forward is used instead.
                Vector3 fwd = Pc.Cam.transform.forward;
                fwd.y = 0f;
                skFireDir = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Pc.transform.forward;
            }
        }

        // Foto de lado: uma câmera temporária ao lado da linha entre o jogador e o foco, sem HUD.
        IEnumerator SkSideShot(string name, Vector3 focus, float dist, bool close = false)
        {
            Vector3 from = Pc.transform.position;
            Vector3 dir = focus - from;
            dir.y = 0f;
            // If the focus is within 0.5 m horizontally (squared 0.25), the body forward stands
            // in, so Normalize never works on a near-zero vector.
            if (dir.sqrMagnitude < 0.25f) dir = Pc.transform.forward;
            dir.Normalize();
            // Up crossed with the flat direction gives a horizontal vector at right angles to the
            // line, which is where the camera is placed.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 mid = close ? focus : (from + focus) * 0.5f;
            var go = new GameObject("Câmera lateral do teste");
            Camera cam = go.AddComponent<Camera>();
            cam.CopyFrom(Pc.Cam);
            cam.depth = 70f;
            cam.fieldOfView = 55f;
            // Layer 2 is removed from the copied culling mask.
            cam.cullingMask = Pc.Cam.cullingMask & ~(1 << 2);
            // With dist 10, the camera sits 10 m to the side, 3.5 m back toward the player and 4 m
            // above the midpoint (or above the focus when close is set).
            Vector3 pos = mid + side * dist - dir * (dist * 0.35f) + Vector3.up * (dist * 0.4f);
            // The height is lifted to at least 1.2 m above the ground sampled under the camera, so
            // it does not end up inside terrain.
            pos.y = Mathf.Max(pos.y, ZoneRuntime.GroundY(pos.x, pos.z, pos.y + 30f) + 1.2f);
            // The camera aims 1.1 m above the midpoint rather than at ground level.
            go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(mid + Vector3.up * 1.1f - pos));
            // skDoll, if present, is shown at the player's position facing the target only for
            // this shot and hidden again afterwards.
            if (skDoll)
            {
                skDoll.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir));
                skDoll.SetActive(true);
            }
            // The HUD state is saved and restored, so a HUD that was already hidden stays hidden.
            bool hid = Tides.Hud.Hide;
            Tides.Hud.Hide = true;
            // Two frames are left for the new camera and the hidden HUD to render before the shot.
            yield return null;
            yield return null;
            yield return Shot(name);
            Tides.Hud.Hide = hid;
            if (skDoll) skDoll.SetActive(false);
            Destroy(go);
        }

        // O monstro atingido estava no caminho do disparo, até o mirado (com folga)?
        bool SkInPath(int hitId, int aimedId)
        {
            // Checks whether the hit monster lies on the recorded fire line. along is its distance
            // ahead of skFirePos and off is its sideways distance. Example: direction (0,0,1) and
            // offset (1,0,5) give along 5 and off 1, which pass when reach is at least 5.
            EntityView hit = game.Entities.Get(hitId);
            EntityView aimed = game.Entities.Get(aimedId);
            if (!hit) return false;
            Vector3 rel = hit.transform.position - skFirePos;
            rel.y = 0f;
            float along = Vector3.Dot(rel, skFireDir);
            float off = (rel - skFireDir * along).magnitude;
            // Without a live aimed monster, the reach is 60; otherwise it is the aimed monster's
            // forward distance plus CidCell.
            float reach = 60f;
            if (aimed)
            {
                Vector3 ar = aimed.transform.position - skFirePos;
                ar.y = 0f;
                reach = Vector3.Dot(ar, skFireDir) + CidCell;
            }
            // Up to 1.5 m behind the fire point is accepted, and no more than 3 m off the line.
            return along > -1.5f && along <= reach && off <= 3f;
        }

        /// <summary>
        /// Tests a single-target skill. It chooses a monster, places the player with SkPlace, casts
        /// while tracking the monster's center, then checks the "fx" event, the damage and that the
        /// hit landed on the aimed monster or one in its path.
        /// </summary>
        IEnumerator SkBolt(SkillDef sk, int slot, string tag)
        {
            string id = sk.Id;
            float dmg = SkBase();
            // The figure passed in is base × (Mult + 1.2) × 1.1; base 100 with Mult 2 gives 352.
            yield return SkAcquire(dmg * (sk.Mult + 1.2f) * 1.1f);
            EntityView m = skTarget;
            if (!m)
            {
                Check(false, id + ": achar um monstro vivo para servir de alvo");
                yield break;
            }
            int mid = m.Id;
            string mname = m.Name + " #" + mid;
            yield return SkPlace(m, 10f);
            Vector3 last = m ? m.Center : Pc.transform.position + Pc.transform.forward * 10f;
            // The aim keeps the last known center once the monster has State 4 or is destroyed, so
            // the cast still has a point to face.
            Func<Vector3> aim = () =>
            {
                if (m && m.State != 4) last = m.Center;
                return last;
            };
            if (!m || m.State == 4)
            {
                lines.Add("INFO " + id + ": " + mname + " morreu ou sumiu antes do disparo; a habilidade ficou sem conferir nesta rodada");
                yield break;
            }
            // mark is the event log length before casting; SkEvents reads only events from this
            // index on, so older events are never counted.
            int mark = skEvs.Count;
            yield return SkCast(slot, aim, tag + "_preparo");
            Check(SkOnCd(slot), SkCastText(sk, slot));
            if (!skFired) yield break;
            // Timings are measured from when the server reports this player's "fx" for this skill;
            // CidCell is the wait limit.
            yield return Until(() => SkEvents(mark, "fx").Any(e => e.S == id && e.A == net.MyId), CidCell);
            float tv = Time.time;
            yield return SkUntilT(tv + 0.04f, aim);
            yield return Shot(tag + "_disparo");
            yield return SkUntilT(tv + 0.25f, aim);
            SkEv fx = SkEvents(mark, "fx").FirstOrDefault(e => e.S == id && e.A == net.MyId);
            SkEv top = SkEvents(mark, "dmg").Where(e => e.C == net.MyId).OrderByDescending(e => e.B).FirstOrDefault();
            // The hit monster is taken from fx.B when it is non-zero. Otherwise it falls back to
            // the target of this player's largest damage event, or 0 when there is none.
            int hitId = fx != null && fx.B != 0 ? fx.B : top != null ? top.A : 0;
            EntityView hit = hitId != 0 ? game.Entities.Get(hitId) : null;
            int total = SkEvents(mark, "dmg").Where(e => e.A == hitId && e.C == net.MyId).Sum(e => e.B);
            Check(fx != null, id + ": o servidor aceitou o disparo (evento \"fx\")");
            Check(fx != null && fx.B != 0, id + ": o evento \"fx\" traz em B o monstro atingido (B = " + (fx != null ? fx.B : 0) + ")");
            Check(hitId != 0 && total > 0, id + ": o monstro atingido perdeu vida (" + total + " de dano" + (hit ? " em " + hit.Name : "") + ")");
            Check(hitId != 0 && (hitId == mid || SkInPath(hitId, mid)), id + ": acertou o monstro da frente (mirado: " + mname + "; atingido: " + (hitId == 0 ? "ninguém" : (hit ? hit.Name : "?") + " #" + hitId) + ")");
            yield return Shot(tag + "_impacto");
        }

        /// <summary>
        /// Tests an area skill over its whole duration. It records the monster's health before the
        /// cast, at 0.9 s and just before the end, and counts the damage events that match one
        /// pulse.
        /// </summary>
        IEnumerator SkField(SkillDef sk, int slot, string tag)
        {
            string id = sk.Id;
            float dmg = SkBase();
            // Timing uses at least 0.5 s even when Dur is shorter or zero.
            float dur = Mathf.Max(0.5f, sk.Dur);
            // Pulses are Dur / Tick rounded, with at least one, or 0 when Tick is not positive;
            // Dur 6 with Tick 1 gives 6.
            int pulses = sk.Tick > 0f ? Mathf.Max(1, Mathf.RoundToInt(sk.Dur / sk.Tick)) : 0;
            yield return SkAcquire(dmg * (sk.Mult + pulses * sk.TickMult + 1.2f) * 1.1f);
            EntityView m = skTarget;
            if (!m)
            {
                Check(false, id + ": achar um monstro vivo para servir de alvo");
                yield break;
            }
            int mid = m.Id;
            string mname = m.Name + " #" + mid;
            yield return SkPlace(m, sk.Ult ? 12f : 10f);
            // The aim point comes from SkFieldPoint using the skill radius instead of the
            // monster's center.
            Vector3 last = m ? SkFieldPoint(m, sk.Radius) : Pc.transform.position + Pc.transform.forward * 6f;
            Func<Vector3> aim = () =>
            {
                if (m && m.State != 4) last = SkFieldPoint(m, sk.Radius);
                return last;
            };
            int hp0 = SkHp(mid);
            int mark = skEvs.Count;
            yield return SkCast(slot, aim, tag + "_preparo");
            Check(SkOnCd(slot), SkCastText(sk, slot));
            if (!skFired) yield break;
            // The monster's flat distance from the aimed point at firing time only feeds the INFO
            // line; it is -1 if the monster is gone.
            float off0 = m ? SkFlat(m.transform.position, skAim) : -1f;
            // The area center is fixed at the fired aim, so later shots look at where the area was
            // placed and do not follow the monster.
            Vector3 center = skAim;
            Func<Vector3> look = () => center + Vector3.up * (sk.Ult ? 1.8f : 0.7f);
            yield return Until(() => SkEvents(mark, "fx").Any(e => e.S == id && e.A == net.MyId), CidCell);
            float t0 = Time.time;
            yield return SkUntilT(t0 + 0.15f, look);
            yield return Shot(tag + "_disparo");
            yield return SkUntilT(t0 + 0.9f, look);
            // hpA at 0.9 s and hpB at 0.3 s before the end must show health still falling while
            // the area lasts.
            int hpA = SkHp(mid);
            yield return SkUntilT(t0 + dur * 0.5f, look);
            yield return Shot(tag + "_meio");
            yield return SkSideShot(tag + "_lado", center, sk.Radius + 6f, false);
            yield return SkUntilT(t0 + dur - 0.3f, look);
            int hpB = SkHp(mid);
            yield return SkUntilT(t0 + dur + 1f, look);
            yield return Shot(tag + "_depois");
            SkEv fx = SkEvents(mark, "fx").FirstOrDefault(e => e.S == id && e.A == net.MyId);
            List<SkEv> hits = SkEvents(mark, "dmg").Where(e => e.A == mid && e.C == net.MyId).ToList();
            int total = hits.Sum(e => e.B);
            Check(fx != null, id + ": o servidor aceitou o disparo (evento \"fx\"" + (fx != null ? ", centro a " + SkFlat(fx.P, center).ToString("0.0") + " m do ponto mirado" : "") + ")");
            Check(hits.Count > 0 && hpB < hp0, id + ": o monstro perdeu vida (" + mname + ": " + hp0 + " → " + hpB + ", " + hits.Count + " golpes somando " + total + ")");
            // One pulse is expected to deal about base × TickMult. A damage event counts as a
            // pulse inside ±15% plus 1: tick 30 accepts 24.5 to 35.5.
            int tick = (int)(dmg * sk.TickMult);
            int ticks = hits.Count(e => e.B >= tick * 0.85f - 1f && e.B <= tick * 1.15f + 1f);
            Check(hpA > 0 && hpB < hpA, id + ": a vida continua caindo enquanto a área dura (" + hp0 + " antes → " + hpA + " aos 0,9 s → " + hpB + " perto do fim)");
            // The pulse check needs min(3, pulses) matches, so a field with 6 pulses passes with
            // 3, and one with 0 pulses always passes.
            Check(ticks >= Mathf.Min(3, pulses), id + ": pulsos da área no monstro (" + ticks + " de " + pulses + " possíveis, ~" + tick + " de dano cada)");
            lines.Add("INFO " + id + ": monstro a " + off0.ToString("0.0") + " m do centro no disparo (raio " + sk.Radius.ToString("0.0") + "); golpes nele: "
                + string.Join(",", hits.Select(e => e.B))
                + "; debuffs: " + string.Join(",", SkEvents(mark, "debuff").Where(e => e.A == mid).Select(e => e.S).Distinct()));
        }

        /// <summary>
        /// Tests a rolling projectile that should hit and freeze two monsters in a line. It places
        /// the player 6 m behind the first monster, on the far side from the second, and checks
        /// that each one is hit exactly once and gets SkFreezeBuff.
        /// </summary>
        IEnumerator SkRoll(SkillDef sk, int slot, string tag)
        {
            string id = sk.Id;
            float dmg = SkBase();
            // Travel time is Range / Speed, or CidCell when Speed is not positive. With 20 / 10 =
            // 2 s, shots fall at 0.8 s, 1.6 s and 2.15 s after the "fx" event.
            float travel = sk.Speed > 0f ? sk.Range / sk.Speed : CidCell;
            yield return SkPair(dmg * sk.Mult * 1.15f);
            EntityView a = skA;
            EntityView b = skB;
            if (!a || !b)
            {
                Check(false, id + ": achar dois monstros vivos a ~6 m um do outro");
                yield break;
            }
            int ida = a.Id;
            int idb = b.Id;
            string nameA = a.Name + " #" + ida;
            string nameB = b.Name + " #" + idb;
            Vector3 pa = a.transform.position;
            Vector3 pb = b.transform.position;
            // back points from the second monster toward the first, so standing along it puts both
            // monsters ahead in one line.
            Vector3 back = pa - pb;
            back.y = 0f;
            back.Normalize();
            Vector3 stand = pa + back * 6f;
            // The stand point's height comes from the ground sampled from CidCell above the first
            // monster, plus 0.2 m.
            stand.y = ZoneRuntime.GroundY(stand.x, stand.z, pa.y + CidCell) + 0.2f;
            float gap = SkFlat(pa, pb);
            Pc.Teleport(stand);
            Qa("/heal");
            yield return new WaitForSeconds(0.4f);
            Vector3 la = pa + Vector3.up;
            Vector3 lb = pb + Vector3.up;
            // The aim is the midpoint of both centers, each frozen at its last known position once
            // that monster has State 4 or is gone.
            Func<Vector3> aim = () =>
            {
                if (a && a.State != 4) la = a.Center;
                if (b && b.State != 4) lb = b.Center;
                return (la + lb) * 0.5f;
            };
            int mark = skEvs.Count;
            yield return SkCast(slot, aim, tag + "_preparo");
            Check(SkOnCd(slot), SkCastText(sk, slot));
            if (!skFired) yield break;
            // The forward distances of both monsters along the fire line are measured at firing
            // time, after they may have moved during the cast.
            float da = a ? Vector3.Dot(a.transform.position - skFirePos, skFireDir) : -1f;
            float db = b ? Vector3.Dot(b.transform.position - skFirePos, skFireDir) : -1f;
            // The camera target is fixed 8 m ahead of the fire point and 1.3 m up, so screenshots
            // follow the roll's path.
            Vector3 front = skFirePos + skFireDir * 8f + Vector3.up * 1.3f;
            Func<Vector3> look = () => front;
            yield return Until(() => SkEvents(mark, "fx").Any(e => e.S == id && e.A == net.MyId), CidCell);
            float t0 = Time.time;
            yield return SkUntilT(t0 + 0.2f, look);
            yield return Shot(tag + "_disparo");
            yield return SkUntilT(t0 + travel * 0.4f, look);
            yield return Shot(tag + "_rolando");
            yield return SkSideShot(tag + "_lado", skFirePos + skFireDir * Mathf.Min(sk.Range, 12f), 11f, false);
            yield return SkUntilT(t0 + travel * 0.8f, look);
            yield return Shot(tag + "_congelados");
            yield return SkUntilT(t0 + travel + 0.15f, look);
            yield return Shot(tag + "_fim");
            yield return SkUntilT(t0 + travel + 1f, look);
            SkEv fx = SkEvents(mark, "fx").FirstOrDefault(e => e.S == id && e.A == net.MyId);
            List<SkEv> hitsA = SkEvents(mark, "dmg").Where(e => e.A == ida && e.C == net.MyId).ToList();
            List<SkEv> hitsB = SkEvents(mark, "dmg").Where(e => e.A == idb && e.C == net.MyId).ToList();
            bool frozenA = SkEvents(mark, "debuff").Any(e => e.A == ida && e.S == SkFreezeBuff);
            bool frozenB = SkEvents(mark, "debuff").Any(e => e.A == idb && e.S == SkFreezeBuff);
            // touched and frozen count distinct monster ids, so repeated events on one monster
            // count once.
            int touched = SkEvents(mark, "dmg").Where(e => e.C == net.MyId).Select(e => e.A).Distinct().Count();
            int frozen = SkEvents(mark, "debuff").Where(e => e.S == SkFreezeBuff).Select(e => e.A).Distinct().Count();
            Check(fx != null, id + ": o servidor aceitou o disparo (evento \"fx\")");
            Check(hitsA.Count > 0 && hitsB.Count > 0, id + ": os dois monstros em linha foram atingidos (" + nameA + " a " + da.ToString("0.0") + " m: " + (hitsA.Count > 0 ? hitsA[0].B + " de dano" : "nada") + "; " + nameB + " a " + db.ToString("0.0") + " m: " + (hitsB.Count > 0 ? hitsB[0].B + " de dano" : "nada") + ")");
            Check(frozenA && frozenB, id + ": os dois ficaram congelados (debuff snowfreeze: " + (frozenA ? "sim" : "não") + " e " + (frozenB ? "sim" : "não") + ")");
            // Exactly one damage event per monster is required; two hits on the same monster fail
            // this check.
            Check(hitsA.Count == 1 && hitsB.Count == 1, id + ": cada monstro é atingido uma vez só (" + hitsA.Count + " e " + hitsB.Count + " golpes)");
            lines.Add("INFO " + id + ": monstros escolhidos a " + gap.ToString("0.0") + " m um do outro (distâncias acima medidas no disparo, depois de eles andarem na conjuração); a bola tocou " + touched + " monstro(s) e congelou " + frozen);
        }

        [AutoCase("sons")]
        IEnumerator CasoSons()
        {
            // Faction 2 uses "elarion" as its home capital; any other faction uses "porto".
            string home = net.Self.Faction == 2 ? "elarion" : "porto";
            Check(Music.GroupOf("elarion") == "elarion" && Music.GroupOf("porto") == "porto", "sons: capitais tocam a música própria");
            Check(Music.GroupOf("arena_coliseu") == "arena", "sons: Coliseu das Marés usa o grupo arena");
            Check(Music.GroupOf("cripta") == "dungeon", "sons: masmorra usa o grupo dungeon");
            ZoneDef rift = GameData.Zones.Values.FirstOrDefault(z => z.Color == 4);
            // Each zone check passes when no zone of that kind exists; only the first matching
            // zone is tested.
            Check(rift == null || Music.GroupOf(rift.Id) == "fenda", "sons: Fenda Infernal usa o grupo fenda (antes de masmorra)");
            ZoneDef red = GameData.Zones.Values.FirstOrDefault(z => z.Kind != "dungeon" && ZoneColor.Of(z) == 2);
            Check(red == null || Music.GroupOf(red.Id) == "pvp", "sons: zona vermelha usa o grupo pvp" + (red != null ? " (" + red.Id + ")" : ""));
            Check(GameData.Zones.Keys.All(z => Music.GroupOf(z) != ""), "sons: toda zona tem grupo de música");
            yield return Go(home);
            yield return new WaitForSeconds(1f);
            Check(Music.Playing == home, "sons: na capital toca " + home + " (tocando: " + Music.Playing + ")");
            if (red != null)
            {
                yield return Go(red.Id);
                yield return new WaitForSeconds(1f);
                Check(Music.Playing == "pvp", "sons: em " + red.Name + " toca o grupo pvp (tocando: " + Music.Playing + ")");
                yield return Shot("sons_zona_vermelha");
            }
            // Each of these keys must give a clip from Sfx.Clip; the later loop separately
            // requires an imported file for a longer key list.
            foreach (string key in new[] { "loot_0", "loot_4", "chest_1", "chest_4", "coins", "quest", "treasure", "potion", "craft", "trade", "arena_horn", "alarm", "boss_spawn", "fish_cast", "fish_bite", "fish_reel", "mail_new", "rift_open" })
            {
                Check(Sfx.Clip(key, null, out float _) != null, "sons: a chave " + key + " sempre tem som (arquivo ou reserva)");
            }
            // Two plays in the same frame: the check passes only if the second leaves
            // Sfx.LastAt("coins") unchanged.
            Sfx.Play("coins", 1f, null);
            float at = Sfx.LastAt("coins");
            Sfx.Play("coins", 1f, null);
            Check(Mathf.Approximately(Sfx.LastAt("coins"), at), "sons: dois toques no mesmo instante viram um (limite de 50 ms)");
            Music.Stinger("arena_win", 1f, null);
            yield return new WaitForSeconds(3.5f);
            yield return Shot("sons_depois_da_vinheta");
            foreach (string key in new[] { "pick", "chest", "level", "swing", "bow", "hurt", "loot_0", "loot_1", "loot_2", "loot_3", "loot_4", "chest_1", "chest_2", "chest_3", "chest_4", "coins", "quest", "achievement", "arena_horn", "arena_win", "arena_lose", "alarm", "boss_spawn", "fish_cast", "fish_bite", "fish_reel", "mail_new", "ui_open", "ui_close", "rift_open", "treasure", "potion", "craft", "trade" })
            {
                Check(Sfx.Has(key), "sons: arquivo de " + key + " importado");
            }
            // Each music group must have a first track at Resources path Audio/Music/<group>_1.
            foreach (string group in new[] { "campo", "pvp", "pvp_preta", "guerra", "arena", "fenda", "dungeon" })
            {
                Check(Resources.Load<AudioClip>("Audio/Music/" + group + "_1") != null, "sons: música " + group + "_1 importada");
            }
            yield return Go(home);
        }

        /// <summary>
        /// Teleports to 0.2 m above the ground sampled from height 600 at (x, z), sets the view
        /// angles, waits, and heals both before and after.
        /// </summary>
        IEnumerator Look(float x, float z, float yaw, float pitch, float wait = 1.2f)
        {
            Qa("/heal");
            Pc.Teleport(new Vector3(x, ZoneRuntime.GroundY(x, z, 600f) + 0.2f, z));
            Pc.Yaw = yaw;
            Pc.Pitch = pitch;
            yield return new WaitForSeconds(wait);
            Qa("/heal");
        }

        /// <summary>
        /// Total count of the item across all inventory stacks with that id; 0 when there are none.
        /// </summary>
        int Have(string id) => net.Self.Inv.Where(i => i.Id == id).Sum(i => i.N);

        /// <summary>
        /// Sums the vertex counts of the shared meshes under the head model's skinned renderers,
        /// returning 0 for a missing model or head.
        /// </summary>
        static int HeadVerts(PolygonBodyModel m)
        {
            if (!m || !m.HeadModel) return 0;
            int verts = 0;
            foreach (SkinnedMeshRenderer r in m.HeadModel.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (r.sharedMesh) verts += r.sharedMesh.vertexCount;
            }
            return verts;
        }

        IEnumerator Frames(int n)
        {
            for (int i = 0; i < n; i++) yield return null;
        }

        // Varre uma área da tela em grade: em cada ponto sobrevoa com o mouse por um quadro.
        IEnumerator Sweep(Rect area, float step)
        {
            // Points start half a step inside the area and advance by step while strictly below
            // xMax and yMax; a 100-wide area with step 40 visits x = 20, 60 and 100 is skipped.
            float y = area.y + step / 2;
            while (y < area.yMax)
            {
                float x = area.x + step / 2;
                while (x < area.xMax)
                {
                    Ui.FakeMouse = new Vector2(x, y);
                    yield return null;
                    x += step;
                }
                y += step;
            }
            // Clearing FakeMouse at the end ends the sweep's control of the mouse position.
            Ui.FakeMouse = null;
        }
    }
}
