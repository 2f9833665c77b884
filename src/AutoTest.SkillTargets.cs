/*
 * Coroutines for the AutoTest driver that pick monster targets and test a delayed-explosion skill
 * against a group. SkAcquire leaves one target in skTarget and pins its spawn position in
 * skAnchor/skAnchorId. SkCluster teleports through the SkCalm spots with Qa chat commands and
 * leaves the monsters it settles next to in the shared skGroup list. SkBomb runs SkCluster and
 * casts through SkCast. It then samples health, distances and the "fx"/"dmg" events after a mark
 * at fixed times after the first fx event, takes screenshots, and records Check results and INFO
 * lines.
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
        /// <summary>Acha um monstro sozinho para servir de alvo. Mantem o alvo atual se ele ainda serve;
        /// se nao, procura perto do player e depois teleporta pelos pontos de SkSolo. Na segunda
        /// passada aceita qualquer vida. Tenta no maximo tres vezes ate o alvo ficar quieto e vivo.</summary>
        private IEnumerator SkAcquire(float needHp)
        {
            // want outlives each attempt, so after a relaxed second pass the next attempt judges
            // the current target with the lowered threshold.
            float want = needHp;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // A target that SkFits still accepts is kept and no search is made.
                if (!SkFits(skTarget, null, want))
                {
                    skTarget = null;
                    for (int pass = 0; pass < 2 && skTarget == null; pass++)
                    {
                        // The second pass lowers the health requirement to 1.
                        want = pass == 0 ? needHp : 1f;
                        foreach (string key in SkSolo)
                        {
                            // The lambda captures key and want, so each spot and pass is matched
                            // with its own threshold.
                            Func<EntityView, bool> match = v => SkFits(v, key, want);
                            // Looks near the player first and teleports only when nothing nearby
                            // fits.
                            skTarget = Nearest(match);
                            if (skTarget == null)
                            {
                                Qa("/tp " + key);
                                yield return new WaitForSeconds(1.6f);
                                // Waits 1.6 s after the teleport, then polls for up to 2.5 s; the
                                // assignment inside the predicate stores the hit in skTarget.
                                yield return Until(() => (skTarget = Nearest(match)) != null, 2.5f);
                            }
                            if (skTarget != null) break;
                        }
                    }
                }
                // Ends with skTarget null when no spot yields a match, so callers must test it.
                if (skTarget == null) yield break;
                // The anchor changes only when the target changes, so re-acquiring the same
                // monster keeps its first recorded position.
                if (skTarget.Id != skAnchorId)
                {
                    skAnchorId = skTarget.Id;
                    skAnchor = skTarget.transform.position;
                }
                yield return SkQuiet(skTarget.Id);
                // Finishes once the quieted target is alive; otherwise it retries, for at most
                // three attempts.
                if (skTarget != null && skTarget.State != EntityState.Dead && skTarget.Hp > 0) yield break;
            }
        }

        /// <summary>Junta em skGroup um grupo de monstros comuns: teleporta pelos pontos de SkCalm e
        /// para no meio do maior aglomerado (sem ficar em cima de nenhum nem dentro do chao).
        /// Na primeira passada exige dois ou mais monstros com a vida pedida.</summary>
        private IEnumerator SkCluster(float needHp, float reach)
        {
            // Clearing first matters because an empty skGroup is what allows the second pass.
            skGroup.Clear();
            for (int pass = 0; pass < 2 && skGroup.Count == 0; pass++)
            {
                foreach (string spot in SkCalm)
                {
                    Qa("/tp " + spot);
                    yield return new WaitForSeconds(1.8f);
                    yield return SkQuiet(0);
                    float min = pass == 0 ? needHp : 1f;
                    Vector3 me = Pc.transform.position;
                    // Candidates are monsters that fit min and lie within 30 m on the flat plane.
                    List<EntityView> found = game.Entities.Views.Values
                        .Where(v => SkFits(v, null, min) && SkFlat(v.transform.position, me) < 30f).ToList();
                    if (found.Count == 0) continue;
                    Vector3 best = Vector3.zero;
                    int most = 0;
                    // Tries the midpoint of every ordered pair and scores it by how many
                    // candidates lie within 11 m. Each pair is seen twice, and the strict > keeps
                    // the first. For example, A and B 4 m apart score 2 at their midpoint, plus C
                    // if C is within 11 m of it.
                    foreach (EntityView first in found)
                    {
                        foreach (EntityView second in found)
                        {
                            if (first == second) continue;
                            Vector3 p = (first.transform.position + second.transform.position) * 0.5f;
                            // Snaps the point to ground height (queried from 6 m above) and adds
                            // 0.2 m.
                            p.y = ZoneRuntime.GroundY(p.x, p.z, p.y + 6f) + 0.2f;
                            int n = found.Count(z => SkFlat(z.transform.position, p) < 11f);
                            // A point is rejected if any candidate is closer than CidCell or if a
                            // 0.45 m sphere 1.1 m up overlaps ground geometry.
                            if (n > most && !found.Any(z => SkFlat(z.transform.position, p) < CidCell)
                                && !Physics.CheckSphere(p + Vector3.up * 1.1f, 0.45f, Game.GroundMask, QueryTriggerInteraction.Ignore))
                            {
                                most = n;
                                best = p;
                            }
                        }
                    }
                    // best is used only when it covers at least two monsters; otherwise SkPlace
                    // moves the player near the first candidate.
                    if (most >= 2)
                    {
                        Pc.Teleport(best);
                        Qa("/heal");
                        yield return new WaitForSeconds(0.4f);
                    }
                    else
                    {
                        yield return SkPlace(found[0], 3f);
                    }
                    // near re-reads the player position on every call and uses reach as its
                    // radius.
                    Func<List<EntityView>> near = () => game.Entities.Views.Values
                        .Where(v => SkFits(v, null, min) && SkFlat(v.transform.position, Pc.transform.position) < reach).ToList();
                    yield return Until(() => near().Count > 0, 5f);
                    yield return new WaitForSeconds(0.7f);
                    List<EntityView> group = near();
                    // The first pass needs at least two monsters here; failing that, it moves on
                    // to the next spot.
                    if (group.Count == 0 || (pass == 0 && group.Count < 2)) continue;
                    skGroup.AddRange(group);
                    break;
                }
            }
        }

        /// <summary>Testa uma habilidade de explosao atrasada num grupo de monstros: lanca no centro do
        /// grupo, tira fotos no disparo, com a area armada, de lado e na explosao, e confere que o
        /// servidor aceitou o disparo, que o grosso do dano so vem na explosao e que ela acerta quem
        /// ficou dentro do raio.</summary>
        private IEnumerator SkBomb(SkillDef sk, int slot, string tag)
        {
            string id = sk.Id;
            float dmg = SkBase();
            // dur has a floor of 0.5 s so the timing windows stay ordered. sure is the radius
            // minus 1 m, with a minimum of 1: radius 4 gives 3, and radius 1.5 gives 1.
            float dur = Mathf.Max(0.5f, sk.Dur);
            float sure = Mathf.Max(1f, sk.Radius - 1f);
            // Required health is base damage times (Mult + TickMult) plus 15%. With base 100, Mult
            // 2 and TickMult 0.5 that is 287.5. The gather radius is 90% of the skill radius, at
            // least 3 m.
            yield return SkCluster(dmg * (sk.Mult + sk.TickMult) * 1.15f, Mathf.Max(3f, sk.Radius * 0.9f));
            List<EntityView> grp = skGroup.Where(v => v != null).ToList();
            int count = grp.Count;
            if (count == 0)
            {
                Check(false, id + ": achar monstros comuns que não saltam para servir de alvo");
                yield break;
            }
            int[] ids = grp.Select(v => v.Id).ToArray();
            string[] names = grp.Select(v => v.Name + " #" + v.Id.ToString()).ToArray();
            yield return SkPlace(grp[0], 10f);

            // An id missing from the view table reads as 0 health.
            int HpOf(int eid) => game.Entities.Views.TryGetValue(eid, out EntityView ev) && ev != null ? ev.Hp : 0;

            // last starts 6 m ahead of the player; aim returns the centroid of the surviving
            // members, or the previous value if none survive.
            Vector3 last = Pc.transform.position + Pc.transform.forward * 6f;
            Func<Vector3> aim = () =>
            {
                List<EntityView> live = grp.Where(v => v != null).ToList();
                if (live.Count > 0) last = live.Aggregate(Vector3.zero, (s, v) => s + v.transform.position) / live.Count;
                return last;
            };
            int[] hp0 = ids.Select(HpOf).ToArray();
            // Taking the mark before casting limits every event query to this cast.
            int mark = skEvs.Count;
            yield return SkCast(slot, aim, tag + "_preparo");
            Check(SkOnCd(slot), SkCastText(sk, slot));
            // Without a fired cast, only the cooldown check is recorded.
            if (!skFired) yield break;

            Vector3 center = skAim;
            // look and DistAt capture the center variable, so the recentring below also moves the
            // camera target and the distance reference.
            Func<Vector3> look = () => center;
            float DistAt(int k) => grp[k] != null ? SkFlat(grp[k].transform.position, center) : -1f;
            // Waits up to CidCell seconds for an fx event; t0 is taken even if none arrives.
            yield return Until(() => SkEvents(mark, "fx").Any(), CidCell);
            float t0 = Time.time;
            // An fx event counts only within radius + 5 m of the aimed point; it recentres x and z
            // and keeps the aimed y.
            SkEv fx = SkEvents(mark, "fx").FirstOrDefault(e => SkFlat(e.P, center) <= sk.Radius + 5f);
            float fxOff = fx != null ? SkFlat(fx.P, center) : -1f;
            if (fx != null) center = new Vector3(fx.P.x, center.y, fx.P.z);
            float[] d0 = Enumerable.Range(0, count).Select(DistAt).ToArray();
            // Timeline relative to t0, for dur 2: shots at 0.15 and 0.9, health before the blast
            // at 1.65, distances at 2.0, explosion shot at 2.2, final health at 3.1.
            yield return SkUntilT(t0 + 0.15f, look);
            yield return Shot(tag + "_disparo");
            yield return SkUntilT(t0 + dur * 0.45f, look);
            yield return Shot(tag + "_armada");
            yield return SkSideShot(tag + "_lado", center, sk.Radius + 5f, false);
            yield return SkUntilT(t0 + dur - 0.35f, look);
            int[] hpPre = ids.Select(HpOf).ToArray();
            yield return SkUntilT(t0 + dur, look);
            float[] dX = Enumerable.Range(0, count).Select(DistAt).ToArray();
            yield return SkUntilT(t0 + dur + 0.2f, look);
            yield return Shot(tag + "_explosao");
            yield return SkUntilT(t0 + dur + 1.1f, look);
            int[] hpB = ids.Select(HpOf).ToArray();

            var mine = new List<SkEv>[count];
            var boom = new SkEv[count];
            int top = -1;
            int hurt = 0;
            for (int i = 0; i < count; i++)
            {
                int mid = ids[i];
                mine[i] = SkEvents(mark, "dmg").Where(e => e.A == mid).ToList();
                // boom is the largest hit from 0.6 s before the expected blast onward.
                boom[i] = mine[i].Where(e => e.T >= t0 + dur - 0.6f).OrderByDescending(e => e.B).FirstOrDefault();
                // A member counts as hurt only with both a dmg event and an actual drop in health.
                if (mine[i].Count > 0 && hpB[i] < hp0[i]) hurt++;
                // top is the member whose blast hit was the largest.
                if (boom[i] != null && (top < 0 || boom[i].B > boom[top].B)) top = i;
            }
            // "Inside" uses distances at blast time; DistAt's -1 for a destroyed view is excluded.
            List<int> inside = Enumerable.Range(0, count).Where(k => dX[k] >= 0f && dX[k] <= sure).ToList();

            Check(fx != null, id + ": o servidor aceitou o disparo (evento \"fx\""
                + (fx != null ? ", centro a " + fxOff.ToString("0.0") + " m do ponto mirado" : "") + ")");
            Check(hurt > 0, id + ": os monstros perderam vida (" + hurt.ToString() + " de " + count.ToString() + " do grupo: "
                + string.Join("; ", Enumerable.Range(0, count).Select(k => names[k] + " " + hp0[k] + " → " + hpB[k])) + ")");
            if (top >= 0)
            {
                SkEv big = mine[top].OrderByDescending(e => e.B).First();
                float at = big.T - t0;
                // Passes when the loss before the blast is smaller than the loss after it: hp0
                // 500, hpPre 480, hpB 300 gives 20 < 180.
                Check(hpPre[top] > 0 && hp0[top] - hpPre[top] < hpPre[top] - hpB[top],
                    id + ": o grosso do dano só vem na explosão (" + names[top] + ": antes dela a vida caiu "
                    + (hp0[top] - hpPre[top]).ToString() + "; depois, " + (hpPre[top] - hpB[top]).ToString() + ")");
                // The largest hit must land between dur - 0.6 and dur + 1 seconds after t0.
                Check(at >= dur - 0.6f && at <= dur + 1f,
                    id + ": o maior golpe (" + big.B.ToString() + ") chega ~" + dur.ToString("0.0")
                    + " s depois do disparo (chegou em " + at.ToString("0.00") + " s)");
            }
            if (inside.Count > 0)
            {
                int hit = inside.Count(k => boom[k] != null);
                Check(hit == inside.Count, id + ": a explosão acertou quem estava dentro do raio (" + hit.ToString() + " de "
                    + inside.Count.ToString() + " monstro(s) a até " + sure.ToString("0.0") + " m do centro na hora da explosão)");
            }
            else if (top < 0)
            {
                lines.Add("INFO " + id + ": a explosão não acertou ninguém do grupo porque os monstros saíram da área (ninguém a até "
                    + sure.ToString("0.0") + " m do centro na hora dela; distâncias na linha seguinte): os Checks da explosão ficaram sem medir nesta rodada");
            }
            // The closing count is the number of distinct group members with any dmg event since
            // the mark.
            lines.Add("INFO " + id + ": grupo de " + count.ToString() + ", raio " + sk.Radius.ToString("0.0")
                + " m; distância ao centro no disparo → na explosão, golpes e debuffs: "
                + string.Join("; ", Enumerable.Range(0, count).Select(k => names[k] + ": " + d0[k].ToString("0.0") + " → "
                    + dX[k].ToString("0.0") + " m, " + mine[k].Count + " golpe(s)"))
                + "; monstros atingidos ao todo: "
                + SkEvents(mark, "dmg").Where(e => ids.Contains(e.A)).Select(e => e.A).Distinct().Count().ToString());
        }
    }
}
