/*
 * Helpers for an automated weapon and skill test that drives the player through admin chat
 * commands and server messages, then checks the outcome and takes screenshots. Server events of
 * selected kinds go into skEvs, and each tick stamps the time at which entity tokens and self
 * buffs were last seen. FxEquip has to finish before FxBasic, because it equips the weapon and
 * rebuilds the third-person doll. FxAcquire leaves the chosen monster in skTarget for the attack
 * to use. FxKeepAlive and FxRevive share the fxDied, fxOnPurpose and fxHold flags to heal the
 * player or return it to fxZone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        // ---- Teste de skills: cada arma x cada skill, com foto em cada etapa --------------
        // As armas vêm pela mesma porta da integração (admin → servidor cria o item autêntico
        // no inventário → player equip). O alvo é um monstro de verdade, nunca chefe.
        private void FxOnEvent(Ev e)
        {
            // Only the listed kinds are copied into skEvs, stamped with Time.time so later code
            // can take just the events after a saved index. A null S becomes an empty string, so
            // readers can compare S without a null check.
            switch (e.K)
            {
                case "mskill": case "heal":
                case "buff": case "mland": case "hpcost": case "matk": case "cleanse":
                case "loot": case "xp": case "lvl": case "chest_open":
                    skEvs.Add(new SkEv { K = e.K, S = e.S ?? "", A = e.A, B = e.B, C = e.C, T = Time.time, P = new Vector3(e.X, e.Y, e.Z) });
                    break;
            }
        }
        void FxOnTick()
        {
            float now = Time.time;
            // Each comma-separated token of an entity's B gets its own key, so entity 12 with B
            // "x,y" refreshes "12|x" and "12|y" to the current time.
            foreach (Ent e in net.Ents)
            {
                if (string.IsNullOrEmpty(e.B)) continue;
                foreach (var b in e.B.Split(',')) fxSeenB[e.Id + "|" + b] = now;
            }
            var s = net.Self;
            // Self buffs are rescanned only when Ver changes, so a buff's timestamp is the time of
            // the last version in which it appeared, not of the last tick.
            if (s == null || s.Ver == fxSelfVer) return;
            fxSelfVer = s.Ver;
            foreach (var bf in s.Buffs)
                if (bf != null && !string.IsNullOrEmpty(bf.Id)) fxSelfBuff[bf.Id] = now;
        }

        /// <summary>
        /// True when any of the target, second target, self or ally buff fields passes FxBody.
        /// </summary>
        static bool FxAppliesState(SkillDef sk) => FxBody(sk.TargetBuff) || FxBody(sk.TargetBuff2) || FxBody(sk.Buff) || FxBody(sk.AllyBuff);
        IEnumerator FxKeepAlive()
        {
            // Polls every 0.4 s while fxAlive is set. A death counts as a failure only when
            // fxOnPurpose is clear. The MaxHp > 0 guard skips healing before stats arrive; with
            // MaxHp 500, /heal is sent whenever Hp drops below 400.
            while (fxAlive)
            {
                var s = net.Self;
                if (s.Dead) { if (!fxOnPurpose) fxDied = true; }
                else if (!fxHold && s.MaxHp > 0 && s.Hp < s.MaxHp * 0.8f) Qa("/heal");
                yield return new WaitForSeconds(0.4f);
            }
        }
        // o personagem zerado desce para o começo da zona atual
        IEnumerator FxRevive()
        {
            if (net.Self.Dead)
            {
                if (!fxOnPurpose) fxDied = true;
                // Waits up to 6 s for the respawn to register, then another 2 s before anything
                // else is sent.
                net.Send("respawn", null);
                yield return Until(() => !net.Self.Dead, 6f);
                yield return new WaitForSeconds(2f);
            }
            // After a respawn or a zone change, waits up to 40 s for the world state, goes back to
            // fxZone, heals, sets the hour, and rebuilds the doll for the weapon still held.
            if (game.State != Game.St.World || game.LoadedZone != fxZone)
            {
                yield return Until(() => game.State == Game.St.World, 40f);
                yield return Go(fxZone);
                Qa("/heal");
                Qa("/hour 11");
                if (Pc.Weapons.Fam != null) FxBuildDoll(Pc.Weapons.Fam.Id);
            }
        }
        void FxBuildDoll(string fam)
        {
            // The old doll is destroyed first, so at most one exists; it is built hidden and stays
            // disabled here.
            if (skDoll) Destroy(skDoll);
            skDoll = null;
            try
            {
                skDoll = CharacterBuilder.Build(CharacterBuilder.Parse(net.Self.Appearance), CharacterBuilder.OutfitFor(net.Self.Chest.Id), 11, false, false, fxFaction, net.Self.Skin);
                var anim = skDoll.GetComponent<Animator>();
                if (anim) skDoll.AddComponent<ActorAnim>().Init(anim, Clips.Humanoid(Clips.StyleFor(fam)));
                HeldWeapon.Attach(skDoll, fam, 1, 11);
                skDoll.name = "Boneco do teste (terceira pessoa)";
                skDoll.SetActive(false);
            }
            catch (Exception ex)
            {
                // The warning is logged once per run because of fxDollWarned; on failure skDoll
                // stays null.
                if (!fxDollWarned) lines.Add("INFO boneco de terceira pessoa indisponível (" + ex.Message + "): as fotos de fora saem sem o personagem");
                fxDollWarned = true;
                if (skDoll) Destroy(skDoll);
                skDoll = null;
            }
        }
        IEnumerator FxEquip(string fam)
        {
            // For family "bow" the id would be "w_bow_t1"; only tier 1 is tested.
            var id = "w_" + fam + "_t1";
            if (net.Self.Weapon.Id != id)
            {
                // The item is granted only when it is missing, then the code waits up to 4 s for
                // the inventory to show it.
                if (!net.Self.Inv.Any(i => i.Id == id))
                {
                    Qa("/give " + id + " 1");
                    yield return Until(() => net.Self.Inv.Any(i => i.Id == id), 4);
                }
                var idx = net.Self.Inv.FindIndex(i => i.Id == id);
                // If the item never arrived, idx is -1 and nothing is sent; the wait below then
                // times out and the check fails.
                if (idx >= 0) net.Send("equip", null, idx, 0);
                yield return Until(() => net.Self.Weapon.Id == id, 4);
            }
            // Server-side equipping is not enough, so the client's weapon family must also match
            // before the 0.8 s settle.
            yield return Until(() => Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, 3);
            yield return new WaitForSeconds(0.8f);
            bool ok = net.Self.Weapon.Id == id && Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam;
            Check(ok, "entregar e equipar " + GameData.Weapons[fam].Name + " T1 (" + id + "), maestria " + net.Self.MasteryOf(fam));
            if (!ok) yield break;
            // Zeroes ReadyAt for slots 0 to 3, after the check, so each later skill test starts
            // from the same value.
            for (int k = 0; k < 4; k++) Pc.Weapons.ReadyAt[k] = 0f;
            FxBuildDoll(fam);                                    // boneco da terceira pessoa com ESTA arma
        }
        IEnumerator FxAcquire(float needHp)
        {
            // A target that is still alive is revisited first: the skill mark is reset and the
            // player teleports to it.
            if (skTarget && skTarget.State != 4 && skTarget.Hp > 1)
            { Qa("/spot skill"); Qa("/tp " + Chat(skTarget.Pos)); yield return new WaitForSeconds(0.7f); }
            skTarget = null;
            // Targets must be type 1, not in state 4, have HP left, be at most two levels above
            // the player (level 10 allows up to 12), and not be a boss.
            Func<EntityView, bool> range = v => v.Type == 1 && v.State != 4 && v.Hp > 0 && v.Lvl <= net.Self.Lvl + 2 && !IsBossKey(v.Key);
            var cand = game.Entities.Views.Values.Where(v => range(v) && v.Hp >= needHp).ToList();
            if (cand.Count == 0)
            {
                var spotInfo = "marco \"skill\", caminho andado de " + net.Self.MaxHp + " em " + net.Self.MaxHp + " HP, limite nv. " + (net.Self.Lvl + 2);
                Qa("/spot skill");
                // Steps backwards from the skill mark by FxSeekStep, out to twice the zone radius
                // in world units, and rescans after 0.25 s at each step until some candidate
                // qualifies.
                for (float d = 0; d < ZoneRuntime.Pack.RadiusCells * CellSize * 2f && !cand.Any(); d += FxSeekStep)
                {
                    Qa("/tp back " + R(d));
                    yield return new WaitForSeconds(0.25f);
                    cand = game.Entities.Views.Values.Where(range).ToList();
                    cand = cand.Where(v => v.Hp >= needHp).ToList();
                }
                if (cand.Count == 0)
                {
                    // On this path skTarget stays null, which callers must test.
                    lines.Add("FAIL sem alvo: nenhum monstro com " + R(needHp) + " HP de vida entre o marco \"skill\" e a borda da zona (" + spotInfo + ")");
                    yield break;
                }
            }
            var best = cand.OrderBy(v => (double)v.Hp).First();   // o mais fraco: golpe só ajusta a vida mínima da referência
            skTarget = Nearest(v => v.Id == best.Id);            // instância viva (o direcionador de direção do monstro é dela)
            // The player returns to the skill mark, because the search may have moved it far away.
            if (skTarget.State != 4) { Qa("/tp " + Chat(Mark("skill"))); yield return new WaitForSeconds(1.2f); }
        }
        IEnumerator FxFindMob(string[] keys)
        {
            // Tries the keys in order, waiting CidCell seconds and then up to 2 s for a living
            // monster with that key. fxMob is the first found, or null if no key yields one.
            fxMob = null;
            foreach (var key in keys)
            {
                Qa("/tp " + key);
                yield return new WaitForSeconds(CidCell);
                yield return Until(() => (fxMob = Nearest(v => v.Type == 1 && v.Key == key && v.State != 4 && v.Hp > 0)) != null, 2f);
                if (fxMob) break;
            }
        }
        // Mira de arco no plano (almanaque: a flecha segue a reta colorida até bater — alvo
        // mais distante que uma rajada só vê com linha reta; com parábola o trajeto volta a
        // baixar e a flecha bate bem antes). Varre a inclinação e devolve o olhar da elevação
        // cuja curva passa mais perto do alvo.
        Vector3 FxArcLook(Vector3 target, float speed)
        {
            // Works on the horizontal plane from the camera. Targets closer than 0.6 m are
            // returned as they are.
            Vector3 eye = Pc.Cam.transform.position;
            Vector3 d = target - eye; d.y = 0f;
            float len = d.magnitude;
            if (len < 0.6f) return target;
            d /= len;
            float bestAng = 0f, bestMiss = float.MaxValue;
            // Sweeps 101 pitches from -70° to 30°. Each shot gets a 0.28 upward bias and is
            // integrated in 0.02 s steps, losing 0.34 of vertical speed per step (17 m/s²). A shot
            // stops after 4 s or once it falls below the target height. The miss is the gap
            // between horizontal distance travelled and the target's distance; ties keep the lower
            // pitch.
            for (float a = -70f; a <= 30f; a += 1f)
            {
                float rad = a * Mathf.Deg2Rad;
                Vector3 f = d * Mathf.Cos(rad) + Vector3.up * Mathf.Sin(rad);
                Vector3 pos = eye + f * 0.7f + Vector3.down * 0.15f;     // disparo do jogador ~0,7 m à frente, ~15 cm abaixo da câmera
                Vector3 vel = (f + Vector3.up * 0.28f).normalized * speed;
                for (float t = 0; t < 4f && (pos.y > target.y || vel.y > 0); t += 0.02f) { pos += vel * 0.02f; vel += Vector3.down * 0.34f; }
                Vector3 flat = pos - eye; flat.y = 0f;
                float miss = Mathf.Abs(flat.magnitude - len);
                if (miss < bestMiss) { bestMiss = miss; bestAng = a; }
            }
            Vector3 fwd = d * Mathf.Cos(bestAng * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(bestAng * Mathf.Deg2Rad);
            // Returns a point 10 units along the best pitch, to face toward rather than hit.
            return eye + fwd * 10f;
        }
        static float FxDist(WeaponFamily wf, SkillDef sk)
        {
            // Gives the camera or standing distance for a skill kind. Full-circle cones break out
            // to the final fallback (0.45 × range, clamped to 2.4–5), while narrow cones use 0.6 ×
            // range, so range 8 gives 4.8. Melee self skills use a fixed 2.6. Heal zones cap the
            // distance at radius minus 1: range 12 with radius 4 gives min(9, 3) = 3. The default
            // case has no lower clamp.
            switch (sk.Kind)
            {
                case "cone": if (sk.Angle < 359f) return Mathf.Clamp(sk.Range * 0.6f, 2.4f, 10f); break;
                case "self": if (!wf.Melee) return Mathf.Clamp(sk.Radius * 0.5f, 2.6f, 6f); return 2.6f;
                case "leap": return Mathf.Clamp(sk.Range * 0.6f, 5f, 8f);
                case "hook": return 10f;
                case "ground": case "field":
                    float g = Mathf.Min(10f, sk.Range * 0.75f);
                    if (sk.Heal > 0 && sk.Radius > 2f) g = Mathf.Min(g, sk.Radius - 1f);   // a zona cabe inteira na foto
                    return g;
                default: return Mathf.Min(10f, sk.Range * 0.5f);
            }
            return Mathf.Clamp(sk.Range * 0.45f, 2.4f, 5f);
        }
        Vector3 FxViewSpot(Vector3 at, float dist)
        {
            // ângulos em torno do monstro (lados, frente, traseira): no macho alto do bosque
            // a câmera em terceira pessoa volta pra câmera endurece na escondida (compromisso
            // com a mola de largura atrás da casa) e a 3D pode estourar na frente da lente; o
            // preenchimento de todo ataque que causa dano cola em qualquer céu aberto do enquadre.
            Vector3 sp = Pc.transform.position - at; sp.y = 0f;
            // When the player stands within about 0.7 m of the monster, Vector3.back is used in
            // place of the direction to the player.
            if (sp.sqrMagnitude < 0.5f) sp = Vector3.back;
            sp.Normalize();
            Vector3 fb = at + sp * dist;
            bool first = true;
            // Tries eight bearings, starting from the player's side and alternating outward to the
            // rear, with each spot snapped 0.2 above the ground. The first spot becomes the
            // fallback. A spot is rejected if its height differs by more than 6, if the body
            // sphere overlaps ground geometry, or if the line from head height to just before the
            // monster is blocked.
            foreach (float a in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                Vector3 p = at + Quaternion.Euler(0f, a, 0f) * sp * dist;
                p.y = ZoneRuntime.GroundY(p.x, p.z, at.y + 2f) + 0.2f;
                if (first) { fb = p; first = false; }
                if (Mathf.Abs(p.y - at.y) > 6f) continue;                      // restinga/escada perto
                if (Physics.CheckSphere(p + Vector3.up * 1.1f, 0.45f, Game.GroundMask, QueryTriggerInteraction.Ignore)) continue;
                Vector3 head = p + Vector3.up * 1.62f;
                Vector3 skin = at + (head - at).normalized * 0.7f;           // pouco antes da lente em terceira pessoa
                if (Physics.Linecast(head, skin, Game.GroundMask, QueryTriggerInteraction.Ignore)) continue;
                return p;
            }
            return fb;
        }
        IEnumerator FxBasic(WeaponFamily wf)
        {
            var w = Pc.Weapons;
            var fam = wf.Id;
            // Tags the screenshots of the basic attack with slot "0".
            var tag = FxTag[fam] + "0_basico";
            float baseDmg = SkBase();
            float speed = wf.ProjSpeed > 0 ? wf.ProjSpeed : 20f;
            // The required HP is five basic hits, capped at 280: a base of 40 needs 200 HP, and a
            // base of 80 needs 280.
            yield return FxAcquire(Mathf.Min(280f, baseDmg * 5f));
            var m = skTarget;
            if (!m) { Check(false, fam + " (ataque básico de " + wf.Name + "): achar um monstro vivo para servir de alvo"); yield break; }
            int mid = m.Id; int hp0 = SkHp(mid); var mname = m.Name + " #" + mid;
            // Melee stands one unit inside weapon range but no nearer than 2.2; every ranged
            // weapon stands at 9.
            float dist = wf.Melee ? Mathf.Max(2.2f, wf.Range - 1f) : 9f;
            yield return SkPlace(m, dist);
            Vector3 feet = m ? m.transform.position : Pc.transform.position + Pc.transform.forward * dist;
            float hgt = m ? m.Height * 0.55f : 1.1f;
            // look follows the monster while it lives, aiming at 55% of its height, and keeps the
            // last position after it dies. For arc weapons, aim uses the ballistic pitch toward
            // the feet.
            Func<Vector3> look = () => { if (m && m.State != 4) feet = m.transform.position; return feet + Vector3.up * hgt; };
            Func<Vector3> aim = () => { var l = look(); return wf.Arc ? FxArcLook(feet, speed) : l; };
            yield return Until(() => !w.Reloading && !w.Casting && !w.Channeling, 4f);
            // Only these projectile styles wait for the second attack's fx event before the side
            // screenshot.
            bool proj = wf.Arc || wf.Charge || wf.Arch == "staff";
            // preenchimento leve (0,1..0,3 s, só o giro de virar a câmera no toque do
            // clique) sem parar: o ataque é uma skill como qualquer outra
            float lead = wf.Arch == "melee2h" ? 0.30f : wf.Melee ? 0.13f : 0.10f;
            // Events logged before this index are ignored, so shots counts only fx events for this
            // family sent by the player after this point.
            int mark = skEvs.Count;
            Func<int> shots = () => SkEvents(mark, "fx").Count(e => e.S == fam && e.A == net.MyId);
            float t0 = Time.time;
            // The fire request is repeated every frame for the lead time while turning toward the
            // target, rather than sent once.
            while (Time.time < t0 + lead) { Face(aim()); w.FireRequest = "b"; yield return null; }
            yield return Shot(tag + (wf.Melee ? "_golpe" : "_disparo"));
            float guard = Time.time + 2.5f;
            while (shots() < 1 && Time.time < guard) { Face(look()); yield return null; }
            yield return Shot(tag + "_impacto");
            // Waits one attack interval, scaled by CdMul (no lower than 0.5), plus 0.30 s. With
            // interval 1.0 and CdMul 0.8, that is t0 + 1.1, and always at least 0.25 s from now.
            yield return SkUntilT(Mathf.Max(Time.time + 0.25f, t0 + wf.Interval * Mathf.Max(0.5f, net.Self.CdMul) + 0.30f), look);
            yield return Until(() => !w.Reloading, 4f);
            int before = shots(); float t1 = Time.time;
            while (Time.time < t1 + lead) { Face(aim()); w.FireRequest = "b"; yield return null; }
            if (proj) { guard = Time.time + 2.5f; while (shots() <= before && Time.time < guard) { Face(look()); yield return null; } }
            // The side camera distance is half the flat distance plus 4, clamped to 4.5–9, so a
            // distance of 6 gives 7.
            yield return SkSideShot(tag + "_lado", feet, Mathf.Clamp(SkFlat(Pc.transform.position, feet) * 0.5f + 4f, 4.5f, 9f), false);
            yield return SkUntilT(Time.time + 0.6f, look);
            // A damage event counts when it was dealt by the player to someone else and is worth
            // at least 30% of the base, so a base of 40 needs 12.
            var evd = SkEvents(mark, "dmg").Where(e => e.C == net.MyId && e.A != net.MyId && e.B >= baseDmg * 0.3f).ToList();
            int n = shots();
            Check(n > 0 && evd.Count > 0, fam + " (ataque básico de " + wf.Name + "): o servidor aceitou " + n + " ataque(s) (evento \"fx\") e o monstro perdeu vida (" + mname + ": " + hp0 + " → " + SkHp(mid) + ", " + evd.Count + " golpe(s) somando " + evd.Sum(e => e.B) + ")");
            Qa("/heal");
        }
    }
}
