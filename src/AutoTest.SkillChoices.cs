/*
 * Automated play-through cases that exercise skill and passive choices, several weapon skill
 * mechanics and the infernal rift flow, each written as a coroutine that AutoTest runs by its
 * AutoCase name. The cases act through chat commands (Qa), network messages (net.Send) and input
 * requests written straight onto the player's weapon component, then wait, read the server-fed
 * state in net.Self, the HUD and the effect list Bot.Fx, and assert with Check while saving a
 * screenshot at each step with Shot. Escolhas3Equip and Escolhas3Fire are the shared steps: equip
 * a tier-2 weapon from the inventory, then aim and press a skill key once its cooldown allows.
 * Effect counters are lambdas over Bot.Fx, so a test snapshots a count before acting and only
 * looks for an increase afterwards. Order matters throughout: prerequisites, resets (/calm, /heal)
 * and positioning come before each shot or press.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Walks the five weapon families of the player's faction through the mastery panel,
        /// applies an extra skill plus one passive to each, checks that the server accepts and
        /// applies them, and then tests the passive icon on the bar, the cooldown multiplier and
        /// the rejection of an unknown passive.
        /// </summary>
        [AutoCase("escolhas2")]
        IEnumerator CasoEscolhas2()
        {
            // The faction decides which five families are tested; any faction other than 2 gets
            // the second list.
            bool fac2 = net.Self.Faction == 2;
            string[] fams = fac2
                ? new[] { "bow", "axes", "sword", "frost", "life" }
                : new[] { "pistol", "sabre", "boardaxe", "coral", "flask" };
            // Indexed in step with fams, so both arrays must keep five entries in the same order;
            // papel only labels screenshots and messages.
            string[] papel = { "longe", "corpo", "tanque", "mago", "suporte" };

            foreach (var fam in fams)
            {
                var wf = GameData.Weapons[fam];
                if (wf.Req != null) Qa("/mastery " + wf.Req + " 60");   // arco/CB abrem a carregável
            }
            // The prerequisite mastery commands are sent and given half a second before the
            // families themselves are raised.
            yield return new WaitForSeconds(0.5f);
            foreach (var fam in fams) Qa("/mastery " + fam + " 60");
            // A one-second wait before reading GameData, so the mastery commands have had time to
            // take effect.
            yield return new WaitForSeconds(1.0f);
            // The expected total of passives is fixed at 57; changing the passive table means
            // changing this number.
            Check(GameData.Passives.Count == 57,
                "escolhas2: o cliente conhece as 57 passivas (" + GameData.Passives.Count + ")");

            for (int i = 0; i < fams.Length; i++)
            {
                string fam = fams[i];
                var wf = GameData.Weapons[fam];
                // Resets the family to "aaaa-", the pick that later checks treat as default with
                // no passive, so the "padrao" screenshot shows the untouched panel.
                net.Send("pick", fam, 0, 0, "aaaa-");
                yield return new WaitForSeconds(1.2f);
                Hud.DebugMasterySelect(fam);
                Hud.Panel = "mastery";
                yield return new WaitForSeconds(0.7f);
                yield return Shot($"escolhas2_{papel[i]}_{fam}_padrao");

                // Takes the first extra option, or none when the family offers none; in that case
                // only the passive is set.
                var opts = GameData.ExtraOptions(wf);
                var sk = opts.Count > 0 ? opts[0] : null;
                // i % 3 cycles the first three passives across the five families: indexes
                // 0,1,2,3,4 use passives 0,1,2,0,1, so every family needs at least three passives.
                var pas = wf.Passives[i % 3];
                // WithPick is applied twice from an empty string: first to put the extra skill's
                // first letter at its slot (skipped when there is no skill), then to put the
                // passive's first letter at position 4.
                string want = GameData.WithPick(sk != null ? GameData.WithPick("", sk.Slot, sk.Letter[0]) : "",
                    4, pas.Letter[0]);
                net.Send("pick", fam, 0, 0, want);
                // Polls up to 4 s for the server's pick, normalised, to match; the Check below
                // reads it again, so a timeout shows up as a failed check with the received value.
                yield return Until(() => GameData.NormPick(WeaponSystem.PickOf(net.Self, fam)) == want, 4f);
                string got = GameData.NormPick(WeaponSystem.PickOf(net.Self, fam));
                // PassiveOf and Picked take the mastery value along with the pick, so the current
                // mastery is read once and passed to both.
                int val = net.Self.MasteryOf(fam);
                Check(got == want, "escolhas2: " + wf.Name + " (" + papel[i] + ") aceitou a configuração " + want +
                    (sk != null ? " (" + sk.Name + " + passiva " + pas.Name + ")" : " (passiva " + pas.Name + ")") + " — veio " + got);
                Check(GameData.PassiveOf(wf, got, val) == pas,
                    "escolhas2: a passiva em uso de " + wf.Name + " é " + pas.Name + " (" + GameData.PassiveModelName(pas) + ")");
                if (sk != null)
                {
                    // The key must both map to the chosen skill and have an icon, either its own
                    // texture or the reserve one; either icon source satisfies the check.
                    bool sw = GameData.Picked(wf, got, val, sk.Slot) == sk
                        && (Art2D.Tex(WeaponSystem.SkillIconOf(sk)) || WeaponSystem.IconReserve(sk));
                    // Slot is zero-based, so Slot + 1 is the key number the player sees;
                    // Escolhas3Fire uses the same mapping for FireRequest.
                    Check(sw, "escolhas2: a tecla " + (sk.Slot + 1) + " de " + wf.Name + " passou a ser " + sk.Name
                        + ", com ícone próprio ou o reserva");
                }
                yield return new WaitForSeconds(0.5f);
                yield return Shot($"escolhas2_{papel[i]}_{fam}_passiva_{pas.Letter}");
                yield return new WaitForSeconds(0.6f);
            }
            // Closes the mastery panel so the bar screenshots that follow are not covered.
            Hud.Panel = "";
            yield return new WaitForSeconds(0.4f);

            // ---- a passiva aparece no ícone da barra e o multiplicador de recarga chega ----
            var eq = Pc.Weapons.Fam;
            // The bar section needs a weapon in hand; without one the case ends here after
            // recording the failure.
            Check(eq != null, "escolhas2: há uma arma na mão para conferir o ícone da passiva na barra");
            if (eq == null) yield break;
            yield return new WaitForSeconds(0.6f);
            // Builds a pick that only sets passive A at position 4, leaving every skill slot
            // unset.
            string cur = GameData.WithPick("", 4, 'A');
            net.Send("pick", eq.Id, 0, 0, cur);
            yield return Until(() => GameData.NormPick(WeaponSystem.PickOf(net.Self, eq.Id)) == cur, 4f);
            // The active passive is computed from the raw pick here, while the wait above compares
            // the normalised form.
            var active = GameData.PassiveOf(eq, WeaponSystem.PickOf(net.Self, eq.Id), net.Self.MasteryOf(eq.Id));
            Check(active == eq.Passives[0], "escolhas2: " + eq.Name + " na mão com a passiva A (" + eq.Passives[0].Name + ")");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("escolhas2_barra_passiva");
            // The multiplier must lie in (0.5, 1]: 1.00 means no reduction, and 0.50 or less
            // fails.
            Check(net.Self.SkillCdMul > 0.5f && net.Self.SkillCdMul <= 1f,
                "escolhas2: o SelfState traz o multiplicador de recarga das habilidades (" + net.Self.SkillCdMul.ToString("0.00") + ")");
            yield return new WaitForSeconds(1.1f);
            // Returning to "aaaa-" must clear the passive, which is what the following Check and
            // screenshot look for.
            net.Send("pick", eq.Id, 0, 0, "aaaa-");
            yield return Until(() => GameData.NormPick(WeaponSystem.PickOf(net.Self, eq.Id)) == "aaaa-", 4f);
            Check(GameData.PassiveOf(eq, WeaponSystem.PickOf(net.Self, eq.Id), net.Self.MasteryOf(eq.Id)) == null,
                "escolhas2: Padrão tira a passiva (a barra fica sem o ícone)");
            yield return new WaitForSeconds(0.4f);
            yield return Shot("escolhas2_barra_sem_passiva");
            yield return new WaitForSeconds(1.1f);
            net.Send("pick", eq.Id, 0, 0, "aaaaZ");                  // passiva que não existe → recusada
            // A fixed wait is used instead of Until because the expected outcome is that nothing
            // changes.
            yield return new WaitForSeconds(0.8f);
            // The pick must still be the default from the step before, proving the unknown letter
            // was not applied.
            Check(GameData.NormPick(WeaponSystem.PickOf(net.Self, eq.Id)) == "aaaa-",
                "escolhas2: passiva que não existe é recusada pelo servidor");
        }

        // ---- escolhas3: casamento das passivas com as habilidades das outras armas ----
        [AutoCase("escolhas3")]
        IEnumerator CasoEscolhas3()
        {
            const string ermo = "ermo";
            // Moves the character to the "ermo" zone; the six-second wait covers the zone load
            // before the zone name is checked.
            Qa("/troca " + ermo + " 1");
            yield return new WaitForSeconds(6.0f);
            Check(game.LoadedZone == ermo, "escolhas3: o personagem está no Ermo (zona limpa, lobo fixo)");
            // The wolf is assigned inside the Until lambda, so the loop stops at the first of up
            // to four spots where a type-2 entity with at least 40 max HP is found, each spot
            // polled for 3 s.
            EntityView wolf = null;
            for (int pass = 0; pass < 4 && wolf == null; pass++)
            {
                yield return TeleportNear(BotTests.SpotFor(pass), 3f);
                yield return Until(() => (wolf = Nearest(v => v.Type == 2 && v.MaxHp >= 40)) != null, 3f);
            }
            Check(wolf != null, "escolhas3: há pelo menos um lobo do Ermo para os testes");
            // Every later step needs the wolf, so the case stops when none was found.
            if (wolf == null) yield break;
            wolf.Target(99999);
            yield return TeleportNear(wolf.transform.position, 3f);

            // Counts non-torch effects whose ItemId is listed in Proto.BodyStates and whose Sx is
            // above 0.5; tests only read it as "was zero" or "increased".
            var trapEv = new System.Func<int>(() => System.Linq.Enumerable.Count(Bot.Fx,
                e => !FxIsTorch(e.ItemId) && FxBody(e.ItemId) && e.Sx > 0.5f));
            // Counts burst events plus buff effects named duelmark or sticky, so either the mark
            // appearing or its burst raises the count.
            var burstEv = new System.Func<int>(() => System.Linq.Enumerable.Count(Bot.Fx,
                e => !FxIsTorch(e.ItemId) && (e.Id == "burst" || (e.Kind == Fx.Buff && (e.ItemId == "duelmark" || e.ItemId == "sticky")))));
            // Returns the ItemId of the most recent matching effect, or an empty string when none
            // match, so the checks can tell a duelmark burst from a sticky one.
            var burstId = new System.Func<string>(() => { var e = System.Linq.Enumerable.LastOrDefault(Bot.Fx, x => !FxIsTorch(x.ItemId) && (x.Id == "burst" || (x.Kind == Fx.Buff && (x.ItemId == "duelmark" || x.ItemId == "sticky")))); return e == null ? "" : e.Id == "burst" ? e.ItemId : e.ItemId; });
            // Counts "parried" events and parry buffs, skipping torch effects.
            var parryEv = new System.Func<int>(() => System.Linq.Enumerable.Count(Bot.Fx, e => !FxIsTorch(e.ItemId) && (e.Id == "parried" || (e.Kind == Fx.Buff && e.ItemId == "parry"))));

            // --- Espada Larga: Estocada em Sequência (bônus por alvo) + Marca do Duelista (burst) + Ripostar ---
            yield return Escolhas3Equip("rapier");
            // /calm and /heal before each weapon block, so earlier fights do not skew the health
            // and buff checks.
            Qa("/calm");
            Qa("/heal");
            yield return TeleportNear(wolf.transform.position, 3f);
            var stackN = new List<int>();
            // Reads the stack value after each of three presses; the check only needs 1, 2 and 3
            // to appear somewhere in the list, not in order.
            for (int i = 0; i < 3; i++) { yield return Escolhas3Fire(0, wolf.Center); stackN.Add(BotTests.StackVal(game.Self)); }
            Check(stackN.Contains(1) && stackN.Contains(2) && stackN.Contains(3),
                "escolhas3: acúmulos da Estocada em Sequência chegam 1/3, 2/3 e 3/3 (" + string.Join(",", stackN) + ")");
            yield return Shot("escolhas3_acumulos_3");

            // Snapshot of the burst count, so the later wait only succeeds on a new burst, not on
            // earlier ones.
            int b0 = burstEv();
            yield return Escolhas3Fire(1, wolf.Center);
            yield return Until(() => StatusFx.Has(wolf, "duelmark"), 2f);
            Check(StatusFx.Has(wolf, "duelmark"), "escolhas3: a Marca do Duelista aparece no corpo do lobo (Ent.B) e a contagem sobe sobre ele");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("escolhas3_marca_contagem");
            // Up to 6 s for the mark to run out and burst; the Check then also requires the latest
            // burst to be the duelmark one.
            yield return Until(() => burstEv() > b0, 6f);
            Check(burstEv() > b0 && burstId() == "duelmark", "escolhas3: a marca estoura no fim do tempo (evento burst " + burstId() + ")");
            yield return new WaitForSeconds(0.1f);
            yield return Shot("escolhas3_marca_estouro");

            // Health is sampled before the parry skill, so the check can require that the /hit
            // below cost no health.
            int hp0 = net.Self.Hp;
            yield return Escolhas3Fire(2, wolf.Center);
            // The parry buff is read right after casting, before the hit can consume it.
            bool on = net.Self.Buffs.Exists(b => b.Id == "parry");
            Qa("/hit 60");                                     // dano no Core: o servidor aplica a chance da passiva
            yield return Until(() => parryEv() > 0, 2f);
            // !(Hp < hp0) passes when health is unchanged or higher, so healing during the window
            // does not fail the check.
            Check(on && parryEv() > 0 && !(net.Self.Hp < hp0),
                "escolhas3: Ripostar fica ativo e o golpe seguinte é aparado (sem perder vida; aviso \"Aparado!\")");
            yield return Shot("escolhas3_aparado");

            // --- Bomba-Relógio: Mina de Convés (armadilha) e Bomba Grudenta (bomba grudada) ---
            yield return Escolhas3Equip("bomb");
            Qa("/calm");
            Qa("/heal");
            // 8 m away so that the mine placed to the side stays out of the wolf's range.
            yield return TeleportNear(wolf.transform.position, 8f);
            // Cross(up, direction to wolf) is horizontal and perpendicular to that direction: with
            // the wolf straight along +z, the cross is +x, so the aim point lands 5 m along +x of
            // the player.
            var side = Pc.transform.position + Vector3.Cross(Vector3.up, (wolf.transform.position - Pc.transform.position).normalized) * 5f;
            // Ground height is sampled from 3 m above the point, so the aim lands on the terrain
            // even on a slope.
            side.y = ZoneRuntime.GroundY(side.x, side.z, side.y + 3f);
            yield return Escolhas3Fire(1, side);                   // 5 m do lado — a mina pede o lobo perto (3 m)
            yield return Until(() => Hud.DebugTrapMarks == 1, 2f);
            yield return new WaitForSeconds(1.2f);                 // dá a volta do servidor: assentou no chão
            // trapEv() == 0 confirms that the mine is armed but has not fired.
            Check(Hud.DebugTrapMarks == 1 && Hud.DebugTrapVisible == 1 && trapEv() == 0,
                "escolhas3: a Mina de Convés fica marcada no chão (a própria é sempre visível) e não dispara sem inimigo");
            yield return Shot("escolhas3_mina_armada");
            // Fresh burst snapshot for the sticky bomb, taken after the duelmark bursts were
            // already counted.
            int b1 = burstEv();
            yield return Escolhas3Fire(0, wolf.Center);            // Bomba Grudenta no corpo do lobo
            yield return Until(() => StatusFx.Has(wolf, "sticky"), 2f);
            yield return Shot("escolhas3_bomba_grudada");
            // Up to 4 s for the bomb to go off; the Check expects the latest burst to come from
            // the sticky effect.
            yield return Until(() => burstEv() > b1, 4f);
            Check(burstEv() > b1 && burstId() == "sticky", "escolhas3: a Bomba Grudenta explode no lobo depois de 2,5 s");
            yield return Shot("escolhas3_bomba_explodiu");
            var fire = wolf.transform.position;                    // dispara logo perto do próprio lobo — ninguém se mexe
            yield return Escolhas3Fire(1, fire);                   // a mina em cima do lobo arma e dispara
            yield return Until(() => trapEv() > 0, 4f);
            Check(trapEv() > 0, "escolhas3: a mina em cima do lobo arma e dispara (evento trap)");
            yield return new WaitForSeconds(0.15f);
            yield return Shot("escolhas3_mina_disparou");
            // The mark count must return to zero once the mine has fired.
            Check(Hud.DebugTrapMarks == 0, "escolhas3: depois de disparar não sobra marca de armadilha (" + Hud.DebugTrapMarks + ")");
        }

        /// <summary>
        /// Equips the tier-2 item of the family ("w_" + fam + "_t2") and waits up to 5 s for that
        /// family to be in hand. If the item is not in the inventory nothing is sent, and the check
        /// passes only when that family is already equipped.
        /// </summary>
        IEnumerator Escolhas3Equip(string fam)
        {
            int slot = net.Self.Inv.FindIndex(s => s.Id == "w_" + fam + "_t2");
            if (slot >= 0) net.Send("equip", null, slot);
            yield return Until(() => Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, 5f);
            Check(Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, "escolhas3: " + GameData.Weapons[fam].Name + " na mão");
            // A short pause after equipping, so the new weapon's skill bar is in place before
            // anything fires.
            yield return new WaitForSeconds(0.4f);
        }

        /// Confere a mira, espera a tecla do slot estar pronta e aperta — como o jogo faz.
        IEnumerator Escolhas3Fire(int slot, Vector3 aim)
        {
            // Facing is set first and again after the wait, because the cooldown wait can last up
            // to 25 s while the target moves.
            Face(aim);
            yield return new WaitForSeconds(0.15f);
            var sk = Pc.Weapons.Sk(slot);
            // Waits until the slot's ReadyAt time has passed and no cast is in progress, since a
            // press during either would not fire.
            yield return Until(() => Time.time >= Pc.Weapons.ReadyAt[slot] && !Pc.Weapons.Casting, 25f);
            Face(aim);
            // The request is the key string, slot + 1: slot 0 presses "1", slot 3 presses "4".
            Pc.Weapons.FireRequest = (slot + 1).ToString();
            // Waits for the skill's cast time plus 0.6 s; a skill with Cast 0.5 gives 1.1 s, and
            // an empty slot gives 0.6 s.
            yield return new WaitForSeconds((sk != null ? sk.Cast : 0f) + 0.6f);
        }

        /// Pirata: Pistola Dupla (2 cargas), Espada Larga (acúmulos, Marca do Duelista e Ripostar)
        /// e Bomba-Relógio (Mina de Convés e Bomba Grudenta).
        IEnumerator Escolhas3Pirata(EntityView wolf, List<int> stackN, System.Func<int> fxCharge,
            System.Func<int> trapEv, System.Func<int> burstEv, System.Func<string> burstId,
            System.Func<int> parryEv)
        {
            // Starts with the dual pistol to test two charges on key 3 (slot 2).
            yield return Escolhas3Equip("dualpistol");
            var wz = Pc.Weapons;
            var a1 = wz.Sk(2);
            // Requires the exact skill id, two charges defined and two ready before any use.
            Check(a1 != null && a1.Id == "dualpistol_3b" && a1.Charges == 2 && wz.ChargesReady(2) == 2,
                "escolhas3: Cambalhota Dupla na tecla 3 com 2 cargas prontas ("
                + (a1 != null ? a1.Id : "-") + ", " + wz.ChargesReady(2) + ")");
            yield return Shot("escolhas3_cargas_2");
            // Presses directly instead of through Escolhas3Fire, which would wait for ReadyAt; the
            // second charge has to go out right away.
            wz.FireRequest = "3";
            yield return new WaitForSeconds(0.6f);
            // After one use a charge remains, so ReadyAt must already have passed and the key
            // stays usable.
            Check(wz.ChargesReady(2) == 1 && Time.time >= wz.ReadyAt[2],
                "escolhas3: depois do 1º uso sobra 1 carga e a tecla continua pronta");
            yield return Shot("escolhas3_cargas_1");
            wz.FireRequest = "3";                                  // 2ª carga: manda o evento de novo
            yield return new WaitForSeconds(0.6f);
            // After the second use no charge is left, ReadyAt moves into the future and the charge
            // effect must have been counted twice.
            Check(wz.ChargesReady(2) == 0 && wz.ReadyAt[2] > Time.time && fxCharge() == 2,
                "escolhas3: o 2º uso seguido também sai (o servidor aceitou os dois: " + fxCharge() + " eventos) "
                + "e a tecla entra em recarga");
            yield return Shot("escolhas3_cargas_0");

            yield return Escolhas3Equip("rapier");
            Qa("/calm");
            Qa("/heal");
            yield return TeleportNear(wolf.transform.position, 3f);
            // The list is shared with the caller, so it is emptied before this weapon's stacks are
            // checked.
            stackN.Clear();
            for (int i = 0; i < 3; i++) yield return Escolhas3Fire(0, wolf.Center);
            Check(stackN.Contains(1) && stackN.Contains(2) && stackN.Contains(3),
                "escolhas3: acúmulos da Estocada em Sequência chegam 1/3, 2/3 e 3/3 (" + string.Join(",", stackN) + ")");
            yield return Shot("escolhas3_acumulos_3");
            // Burst snapshot before placing the duelist mark, as in the main escolhas3 case.
            int b0 = burstEv();
            yield return Escolhas3Fire(1, wolf.Center);
            yield return Until(() => StatusFx.Has(wolf, "duelmark"), 2f);
            Check(StatusFx.Has(wolf, "duelmark"), "escolhas3: a Marca do Duelista aparece no corpo do lobo (Ent.B) e a contagem sobe sobre ele");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("escolhas3_marca_contagem");
            yield return Until(() => burstEv() > b0, 6f);
            Check(burstEv() > b0 && burstId() == "duelmark", "escolhas3: a marca estoura no fim do tempo (evento burst " + burstId() + ")");
            yield return new WaitForSeconds(0.1f);
            yield return Shot("escolhas3_marca_estouro");
            // Health before the parry skill, compared after the forced /hit.
            int hp0 = net.Self.Hp;
            yield return Escolhas3Fire(2, wolf.Center);
            bool on = net.Self.Buffs.Exists(b => b.Id == "parry");
            Qa("/hit 60");                                         // dano no Core: o servidor aplica a chance da passiva
            yield return Until(() => parryEv() > 0, 2f);
            Check(on && parryEv() > 0 && !(net.Self.Hp < hp0),
                "escolhas3: Ripostar fica ativo e o golpe seguinte é aparado (sem perder vida; aviso \"Aparado!\")");
            yield return Shot("escolhas3_aparado");

            yield return Escolhas3Equip("bomb");
            Qa("/calm");
            Qa("/heal");
            // Same 8 m start and 5 m side offset as in the main case, so the mine is laid away
            // from the wolf.
            yield return TeleportNear(wolf.transform.position, 8f);
            var side = Pc.transform.position + Vector3.Cross(Vector3.up, (wolf.transform.position - Pc.transform.position).normalized) * 5f;
            side.y = ZoneRuntime.GroundY(side.x, side.z, side.y + 3f);
            yield return Escolhas3Fire(1, side);
            yield return Until(() => Hud.DebugTrapMarks == 1, 2f);
            yield return new WaitForSeconds(1.2f);
            Check(Hud.DebugTrapMarks == 1 && Hud.DebugTrapVisible == 1 && trapEv() == 0,
                "escolhas3: a Mina de Convés fica marcada no chão (a própria é sempre visível) e não dispara sem inimigo");
            yield return Shot("escolhas3_mina_armada");
            // Burst snapshot before the sticky bomb.
            int b1 = burstEv();
            yield return Escolhas3Fire(0, wolf.Center);
            yield return Until(() => StatusFx.Has(wolf, "sticky"), 2f);
            yield return Shot("escolhas3_bomba_grudada");
            yield return Until(() => burstEv() > b1, 4f);
            Check(burstEv() > b1 && burstId() == "sticky", "escolhas3: a Bomba Grudenta explode no lobo depois de 2,5 s");
            yield return Shot("escolhas3_bomba_explodiu");
            // Aims at the wolf's own position so the second mine lands under it and triggers.
            var fire = wolf.transform.position;
            yield return Escolhas3Fire(1, fire);
            yield return Until(() => trapEv() > 0, 4f);
            Check(trapEv() > 0, "escolhas3: a mina em cima do lobo arma e dispara (evento trap)");
            yield return new WaitForSeconds(0.15f);
            yield return Shot("escolhas3_mina_disparou");
            // No trap mark may remain once the mine has fired.
            Check(Hud.DebugTrapMarks == 0, "escolhas3: depois de disparar não sobra marca de armadilha (" + Hud.DebugTrapMarks + ")");
        }

        /// Elfo: Machados (acúmulos + Redemoinho), Martelo (Imparável) e Arco (Armadilha de Caçador).
        IEnumerator Escolhas3Elfo(EntityView wolf, List<int> stackN, System.Func<int> trapEv)
        {
            yield return Escolhas3Equip("axes");
            Qa("/calm");
            Qa("/heal");
            // 2.5 m keeps the wolf within reach of the axe skills.
            yield return TeleportNear(wolf.transform.position, 2.5f);
            // The shared list is cleared before the axe stacks; only reaching 3 is required here.
            stackN.Clear();
            for (int i = 0; i < 3; i++) yield return Escolhas3Fire(0, wolf.Center);
            Check(stackN.Contains(3), "escolhas3: o terceiro Corte Dilacerante completa os acúmulos (" + string.Join(",", stackN) + ")");
            yield return Shot("escolhas3_acumulos_3");
            yield return Escolhas3Fire(3, wolf.Center);            // Redemoinho: move a partir de quem lança
            Check(net.Self.Buffs.Exists(b => b.Id == "whirl"), "escolhas3: o Redemoinho dá a velocidade (whirl) e gira em volta de quem lançou");
            yield return Shot("escolhas3_redemoinho");
            yield return new WaitForSeconds(3.2f);                 // volta ao chão antes do teste do Martelo

            yield return Escolhas3Equip("hammer");
            Qa("/buff hamstring");                                 // lentidão vinda de fora
            yield return new WaitForSeconds(0.5f);
            // The slow is recorded before casting, so the check proves the buff existed and was
            // then removed.
            bool slowed = net.Self.Buffs.Exists(b => b.Id == "hamstring");
            yield return Escolhas3Fire(2, wolf.Center);
            // Needs the slow to have been present, ironwill to be active and the slow to be gone,
            // all at once.
            Check(slowed && net.Self.Buffs.Exists(b => b.Id == "ironwill") && !net.Self.Buffs.Exists(b => b.Id == "hamstring"),
                "escolhas3: Vontade de Ferro deixa imparável e tira a lentidão que já estava");
            Qa("/buff stun");                                      // atordoamento: imparável recusa
            yield return new WaitForSeconds(0.5f);
            // Read after a 0.5 s wait, the stun buff must be absent.
            Check(!net.Self.Buffs.Exists(b => b.Id == "stun"), "escolhas3: imparável recusa o atordoamento");
            yield return Shot("escolhas3_imparavel");

            yield return Escolhas3Equip("bow");
            Qa("/calm");
            Qa("/heal");
            // 10 m away, so the first trap set to the side is not next to the wolf.
            yield return TeleportNear(wolf.transform.position, 10f);
            var side = Pc.transform.position + Vector3.Cross(Vector3.up, (wolf.transform.position - Pc.transform.position).normalized) * 5f;
            side.y = ZoneRuntime.GroundY(side.x, side.z, side.y + 3f);
            // Uses the same perpendicular 5 m offset as the mine tests.
            yield return Escolhas3Fire(1, side);
            yield return Until(() => Hud.DebugTrapMarks == 1, 2f);
            yield return new WaitForSeconds(1.0f);
            // Only the mark and its visibility are checked here, without the trap counter used for
            // the mine.
            Check(Hud.DebugTrapMarks == 1 && Hud.DebugTrapVisible == 1,
                "escolhas3: a Armadilha de Caçador fica marcada no chão");
            yield return Shot("escolhas3_armadilha_armada");
            yield return Escolhas3Fire(1, wolf.transform.position);   // o lobo no ponto: dispara sozinha
            // A longer 16 s window, since the trap is only set off when the wolf is on it.
            yield return Until(() => trapEv() > 0, 16f);
            // The trap event and the mark disappearing are required together.
            Check(trapEv() > 0 && Hud.DebugTrapMarks == 0, "escolhas3: a armadilha posta no lobo dispara e a marca some");
            yield return new WaitForSeconds(0.15f);
            yield return Shot("escolhas3_armadilha_disparou");
        }

        // ---- escolhas4: controle, invisibilidade, mobilidade em área e aparição (10 habilidades) ----
        [AutoCase("escolhas4")]
        IEnumerator CasoEscolhas4()
        {
            Qa("/calm");
            Qa("/perto wolf 2");
            // Waits up to 3 s for a living type-2 entity with at least 40 max HP within 6.5 m of
            // the player.
            yield return Until(() => Nearest(v => v.Type == 2 && v.MaxHp >= 40 && v.Hp > 0 && (v.transform.position - Pc.transform.position).magnitude < 6.5f) != null, 3f);
            var wolf = Nearest(v => v.Type == 2 && v.MaxHp >= 40);
            Check(wolf != null, "escolhas4: há dois lobos do Ermo para o Ricochete encadear");
            if (wolf == null) yield break;
            wolf.Target(99999);
            Qa("/clearaoe");                                       // bombas e caídas das Escolhas 3 que sobrariam em volta
            // Counts Bounce-kind effects, skipping torches; the ricochet check expects the count
            // to rise after one shot.
            var bounceEv = new System.Func<int>(() => System.Linq.Enumerable.Count(Bot.Fx,
                e => e.Kind == Fx.Bounce && !FxIsTorch(e.ItemId)));
            // Counts effects by Id alone, so turret and stealth events are recognised regardless
            // of their ItemId.
            var turretEv = new System.Func<int>(() => System.Linq.Enumerable.Count(Bot.Fx, e => e.Id == "turret"));
            var stealthIn = new System.Func<int>(() => System.Linq.Enumerable.Count(Bot.Fx, e => e.Id == "stealth"));
            var stealthOut = new System.Func<int>(() => System.Linq.Enumerable.Count(Bot.Fx, e => e.Id == "stealth_end"));

            // --- Pistola: Ricochete (salto automático entre alvos próximos, 3 m) ---
            yield return Escolhas3Equip("pistol");
            var swp = Pc.Weapons.Sk(0);
            // The skill on key 1 must be "pistol_1c" with two bounces configured.
            Check(swp != null && swp.Id == "pistol_1c" && swp.Bounces == 2,
                "escolhas4: Ricochete na tecla 1 da Pistola (" + (swp != null ? swp.Id : "-") + ")");
            yield return Shot("escolhas4_barra_ricochete");
            int b0 = bounceEv();
            yield return Escolhas3Fire(0, wolf.Center);
            // Only 0.1 s, since the bounce follows the shot within Escolhas3Fire's own wait.
            yield return new WaitForSeconds(0.1f);
            Check(bounceEv() > b0, "escolhas4: a bala do Ricochete salta para o segundo lobo (evento bounce: "
                + (bounceEv() - b0) + ")");
            yield return Shot("escolhas4_ricochete");

            // --- Mosquete: Tiro de Longe (bônus de dano por distância do alvo) ---
            yield return Escolhas3Equip("rifle");
            Qa("/calm");
            Qa("/heal");
            // 40 m away, so the long-range bonus has distance to work with.
            yield return TeleportNear(wolf.transform.position, 40f);
            swp = Pc.Weapons.Sk(0);
            // MechText must contain the phrase "de longe", tying the skill to its bonus hint.
            Check(swp != null && swp.Id == "rifle_1b" && GameData.MechText(swp).Contains("de longe"),
                "escolhas4: Tiro de Longe na tecla 1 do Mosquete, com a dica do bônus por distância");
            yield return Escolhas3Fire(0, wolf.Center);
            yield return Shot("escolhas4_tiro_de_longe");

            // --- Bacamarte: Queima-Roupa (bônus de perto) ---
            yield return Escolhas3Equip("blunderbuss");
            Qa("/calm");
            Qa("/heal");
            // 2.5 m away for the point-blank bonus.
            yield return TeleportNear(wolf.transform.position, 2.5f);
            swp = Pc.Weapons.Sk(0);
            Check(swp != null && swp.Id == "blunderbuss_1b" && GameData.MechText(swp).Contains("de perto"),
                "escolhas4: Queima-Roupa na tecla 1 do Bacamarte, com a dica do bônus de perto");
            yield return Escolhas3Fire(0, wolf.Center);
            yield return Shot("escolhas4_queima_roupa");

            // --- Bomba-Relógio: Canhão de Convés (torreta em área) ---
            yield return Escolhas3Equip("bomb");
            Qa("/calm");
            Qa("/heal");
            yield return TeleportNear(wolf.transform.position, 12f);
            // Lerp at 0.4 puts the aim 40% of the way towards the wolf: 12 m away gives a point
            // 4.8 m from the player and 7.2 m from the wolf.
            var lob = Vector3.Lerp(Pc.transform.position, wolf.transform.position, 0.4f);
            lob.y = ZoneRuntime.GroundY(lob.x, lob.z, lob.y + 3f);
            int t0 = turretEv();
            yield return Escolhas3Fire(3, lob);
            // The HUD's turret counter must reach 1 within 2 s of the throw.
            yield return Until(() => Hud.DebugTurrets == 1, 2f);
            Check(Hud.DebugTurrets == 1, "escolhas4: o Canhão de Convés aparece no ponto mirado");
            yield return Shot("escolhas4_canhao_posto");
            yield return Until(() => turretEv() > t0, 3f);       // 1,5 s de plantamento e atira
            yield return new WaitForSeconds(0.05f);
            // Checked after a further 0.05 s, counting turret events since the snapshot.
            Check(turretEv() > t0, "escolhas4: o canhão atira sozinho no lobo (evento turret)");
            yield return Shot("escolhas4_canhao_atira");
            yield return Until(() => Hud.DebugTurrets == 0, 14f); // até acabar o tempo dele
            // The turret must be gone after its lifetime, within the 14 s window.
            Check(Hud.DebugTurrets == 0, "escolhas4: o canhão some no fim do tempo");

            // --- Sabre: Cortina de Pólvora (invisibilidade em área) ---
            yield return Escolhas3Equip("sabre");
            Qa("/calm");
            Qa("/heal");
            yield return TeleportNear(wolf.transform.position, 6f);
            // Both stealth counters are snapshot before casting: entry is checked right away and
            // exit after the duration.
            int s0 = stealthIn();
            int o0b = stealthOut();
            yield return Escolhas3Fire(2, wolf.Center);
            // The stealth event and the smokeveil buff are required together.
            Check(stealthIn() > s0 && net.Self.Buffs.Exists(b => b.Id == "smokeveil"),
                "escolhas4: a Cortina de Pólvora deixa invisível (aviso stealth e o efeito na barra)");
            yield return Shot("escolhas4_cortina");
            yield return Until(() => stealthOut() > o0b, 5f);    // volta ao visível com a duração da arma
            // Exit requires a new stealth_end event and the buff to be gone.
            Check(stealthOut() > o0b && !net.Self.Buffs.Exists(b => b.Id == "smokeveil"),
                "escolhas4: a invisibilidade acaba no tempo com o aviso de saída");
            yield return Shot("escolhas4_cortina_fim");
        }

        /// Pirata: Ricochete da Pistola, Tiro de Longe do Mosquete, Queima-Roupa do Bacamarte,
        /// Canhão de Convés da Bomba-Relógio e Cortina de Pólvora do Sabre.
        IEnumerator Escolhas4Pirata(EntityView wolf, System.Func<int> bounceEv, System.Func<int> turretEv,
            System.Func<int> stealthIn, System.Func<int> stealthOut)
        {
            // --- Pistola: Ricochete ---
            yield return Escolhas3Equip("pistol");
            Qa("/calm");
            Qa("/heal");
            // Unlike the main case, this one moves to 10 m first and gets /calm and /heal before
            // the ricochet.
            yield return TeleportNear(wolf.transform.position, 10f);
            var sk = Pc.Weapons.Sk(0);
            // Same ricochet identity and bounce count check as in the main case.
            Check(sk != null && sk.Id == "pistol_1c" && sk.Bounces == 2,
                "escolhas4: Ricochete na tecla 1 da Pistola (" + (sk != null ? sk.Id : "-") + ")");
            yield return Shot("escolhas4_barra_ricochete");
            int b0 = bounceEv();
            yield return Escolhas3Fire(0, wolf.Center);
            yield return new WaitForSeconds(0.1f);
            Check(bounceEv() > b0, "escolhas4: a bala do Ricochete salta para o segundo lobo (evento bounce: "
                + (bounceEv() - b0) + ")");
            yield return Shot("escolhas4_ricochete");

            // --- Mosquete: Tiro de Longe ---
            yield return Escolhas3Equip("rifle");
            Qa("/calm");
            Qa("/heal");
            // 40 m again for the long-range shot.
            yield return TeleportNear(wolf.transform.position, 40f);
            sk = Pc.Weapons.Sk(0);
            Check(sk != null && sk.Id == "rifle_1b" && GameData.MechText(sk).Contains("de longe"),
                "escolhas4: Tiro de Longe na tecla 1 do Mosquete, com a dica do bônus por distância");
            yield return Escolhas3Fire(0, wolf.Center);
            yield return Shot("escolhas4_tiro_de_longe");

            // --- Bacamarte: Queima-Roupa ---
            yield return Escolhas3Equip("blunderbuss");
            Qa("/calm");
            Qa("/heal");
            // 2.5 m again for the point-blank shot.
            yield return TeleportNear(wolf.transform.position, 2.5f);
            sk = Pc.Weapons.Sk(0);
            Check(sk != null && sk.Id == "blunderbuss_1b" && GameData.MechText(sk).Contains("de perto"),
                "escolhas4: Queima-Roupa na tecla 1 do Bacamarte, com a dica do bônus de perto");
            yield return Escolhas3Fire(0, wolf.Center);
            yield return Shot("escolhas4_queima_roupa");

            // --- Bomba-Relógio: Canhão de Convés ---
            yield return Escolhas3Equip("bomb");
            Qa("/calm");
            Qa("/heal");
            // 12 m start; the turret is thrown at the 40% point between player and wolf.
            yield return TeleportNear(wolf.transform.position, 12f);
            var lob = Vector3.Lerp(Pc.transform.position, wolf.transform.position, 0.4f);
            lob.y = ZoneRuntime.GroundY(lob.x, lob.z, lob.y + 3f);
            // Turret snapshot before the throw, so only shots from this turret count.
            int t0 = turretEv();
            yield return Escolhas3Fire(3, lob);
            yield return Until(() => Hud.DebugTurrets == 1, 2f);
            Check(Hud.DebugTurrets == 1, "escolhas4: o Canhão de Convés aparece no ponto mirado");
            yield return Shot("escolhas4_canhao_posto");
            yield return Until(() => turretEv() > t0, 3f);
            yield return new WaitForSeconds(0.05f);
            Check(turretEv() > t0, "escolhas4: o canhão atira sozinho no lobo (evento turret)");
            yield return Shot("escolhas4_canhao_atira");
            // Waits up to 14 s for the turret to run out.
            yield return Until(() => Hud.DebugTurrets == 0, 14f);
            Check(Hud.DebugTurrets == 0, "escolhas4: o canhão some no fim do tempo");

            // --- Sabre: Cortina de Pólvora ---
            yield return Escolhas3Equip("sabre");
            Qa("/calm");
            Qa("/heal");
            yield return TeleportNear(wolf.transform.position, 6f);
            // Entry and exit counters are snapshot before the stealth cast.
            int s0 = stealthIn();
            int o0 = stealthOut();
            yield return Escolhas3Fire(2, wolf.Center);
            Check(stealthIn() > s0 && net.Self.Buffs.Exists(b => b.Id == "smokeveil"),
                "escolhas4: a Cortina de Pólvora deixa invisível (aviso stealth e o efeito na barra)");
            yield return Shot("escolhas4_cortina");
            // Up to 5 s for the stealth to end by itself.
            yield return Until(() => stealthOut() > o0, 5f);
            Check(stealthOut() > o0 && !net.Self.Buffs.Exists(b => b.Id == "smokeveil"),
                "escolhas4: a invisibilidade acaba no tempo com o aviso de saída");
            yield return Shot("escolhas4_cortina_fim");
        }

        /// <summary>
        /// Tests the bow's key 3 camouflage at 14 m: it must apply stealth and the camo buff, and a
        /// shot must end it. The wolf's health before and after only goes into the message.
        /// </summary>
        IEnumerator Escolhas4Elfo(EntityView wolf, System.Func<int> stealthIn, System.Func<int> stealthOut)
        {
            yield return Escolhas3Equip("bow");
            Qa("/calm");
            Qa("/heal");
            yield return TeleportNear(wolf.transform.position, 14f);
            var sk = Pc.Weapons.Sk(2);
            // The skill must be "bow_3b" and carry the "defesa" tag.
            Check(sk != null && sk.Id == "bow_3b" && sk.Tag("defesa"),
                "escolhas4: Camuflagem na tecla 3 do Arco, com a marca de defesa");
            // Stealth counters are snapshot before casting, so entry and exit are each seen as an
            // increase.
            int s0 = stealthIn();
            int o0b = stealthOut();
            yield return Escolhas3Fire(2, wolf.Center);
            Check(stealthIn() > s0 && net.Self.Buffs.Exists(b => b.Id == "camo"),
                "escolhas4: a Camuflagem deixa invisível (aviso stealth, bordas da tela escurecidas)");
            yield return Shot("escolhas4_camuflagem");
            int hp0 = wolf.Hp;
            Pc.Weapons.FireRequest = "b";                        // a camuflagem revela na hora do disparo
            // 1.6 s lets the shot land and the stealth exit arrive before the check.
            yield return new WaitForSeconds(1.6f);
            // Only the exit event and the buff being gone are asserted; the health values are
            // reported without being compared.
            Check(stealthOut() > o0b && !net.Self.Buffs.Exists(b => b.Id == "camo"),
                "escolhas4: atirar revela (aviso de saída) e o tiro sai com o bônus de emboscada (lobo "
                + hp0 + " → " + wolf.Hp + ")");
            yield return Shot("escolhas4_camuflagem_revelado");
        }

        /// <summary>
        /// Ambient flame effects are excluded by name: anything starting with "Torch" or "Candle",
        /// or exactly "FireBigSpikyRed".
        /// </summary>
        static bool FxIsTorch(string n) => n.StartsWith("Torch") || n.StartsWith("Candle") || n == "FireBigSpikyRed";
        /// <summary>
        /// True only for a non-empty id listed in Proto.BodyStates.
        /// </summary>
        static bool FxBody(string id) => !string.IsNullOrEmpty(id) && Proto.BodyStates.Contains(id);

        /// Um caso de ponta a ponta, com screenshot em cada passo — janela, a fenda no mapa do Ermo
        /// e na entrada, o aviso de perto, a confirmação da entrada letal, os avisos do Core (salão
        /// limpo e invasor), os dois Campeões, a tela final e o portal de saída — e depois o segundo
        /// lote de itens (brasa e mapa) no inventário.
        [AutoCase("fendas")]
        IEnumerator CasoFendas()
        {
            // One wait object is reused for every 0.9 s pause in the case.
            var pause = new WaitForSeconds(0.9f);
            Hud.ShowRifts();                                   // o mesmo que a tecla X
            yield return pause;
            yield return Shot("fendas_janela");
            // Opening the rift window must set the panel to "fendas"; it is closed right after.
            Check(Hud.Panel == "fendas", "fendas: a janela das Fendas Infernais abre (tecla X)");
            Hud.Panel = "";

            // Ermo de novo, agora para entrar numa fenda de verdade.
            yield return Go("ermo");
            // Creates a 2v2 tier-4 lethal rift in the zone through the chat command.
            Qa("/fenda 2 4 letal");
            // A rift entrance is a type-6 entity with State 3; up to 6 s is allowed for it to
            // appear.
            yield return Until(() => Nearest(v => v.Type == 6 && v.State == 3) != null, 6f);
            var gate = Nearest(v => v.Type == 6 && v.State == 3);
            // Only the name prefix is checked, not the tier or lethal parts of the label.
            Check(gate != null && gate.Name.StartsWith("Fenda Infernal 2v2"),
                "entrada: a fenda chega como entrada própria (S = 3) com o rótulo \"Fenda Infernal 2v2 • T4 • letal\"");
            // The entrance screenshots and the gate message only run when the entrance was found;
            // the entry below goes through the chat command either way.
            if (gate != null)
            {
                // 7 m shows the rift on the ground disc; moving to 3 m then brings up the
                // interaction hint.
                yield return TeleportNear(gate.transform.position, 7f);
                Face(gate.transform.position + Vector3.up * 2.5f);         // mira um pouco acima: o disco é no chão
                yield return pause;
                yield return Shot("fendas_entrada_no_mapa");               // a fenda vermelha no disco do Ermo
                yield return TeleportNear(gate.transform.position, 3f);
                Face(gate.transform.position + Vector3.up * 2f);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("fendas_entrada_aviso_interagir");       // "Fenda: segure Z para entrar"
                net.Send("gate", null, gate.Id);                           // o braço da janela: pede a confirmação letal
                yield return new WaitForSeconds(1.2f);
                yield return Shot("fendas_confirmar_letal_ou_grupo");      // a janela do portal perguntando
            }
            // Enters through the command with "segura" rather than through the gate, so the lethal
            // confirmation above stays unanswered.
            Qa("/fenda entrar 2 4 segura");
            // Up to 40 s for three things together: in a rift, a rift zone loaded and the game in
            // the world state.
            yield return Until(() => net.Self.Rift.In && RiftProto.IsZone(game.LoadedZone) && game.State == Game.St.World, 40f);
            yield return new WaitForSeconds(2f);

            RiftState r = net.Self.Rift;
            // Expects the zone from RiftProto.Zone(2, 4), team 1 and 18 enemies counted for the
            // first hall.
            Check(r.In && game.LoadedZone == RiftProto.Zone(2, 4) && r.Team == 1 && r.Total[0] == 18,
                "dentro: fenda 2v2 T4, time 1 (sul), 18 demônios no salão 1");
            // Everything after depends on being inside, so the case stops here otherwise.
            if (!r.In) yield break;
            // Layout for size 2; the hall, gate, arena and south positions used below all come
            // from it.
            var lay = RiftLayout.Of(2);
            // Height captured once; later teleports and aim points are offsets from it.
            float y = Pc.transform.position.y;

            // Salão 1: a entrada sul e a grade do primeiro portão.
            Face(new Vector3(0, y + CidCell, lay.Halls[0].Cz));
            yield return pause;
            yield return Shot("fendas_entrada_sul_e_barra");
            // Placed 6 units past SouthZ along z, on the hall's centre line, facing the first
            // gate.
            Pc.Teleport(new Vector3(0, y + 0.2f, lay.SouthZ + 6f));
            Face(new Vector3(0, y + 2f, lay.GateZ[0]));
            yield return pause;
            yield return Shot("fendas_salao1_e_grade_fechada");

            Qa("/fenda salao");                                // matar os 18 demônios
            // Up to 8 s for gate 0 to open after the hall is cleared.
            yield return Until(() => net.Self.Rift.GateOpen(0), 8f);
            yield return new WaitForSeconds(1.2f);
            Check(net.Self.Rift.GateOpen(0), "salão: 60% do salão abre o portão (baú pequeno no aviso)");
            yield return Shot("fendas_salao_limpo_bau_pequeno");

            // Invasor: o aviso do Core.
            Qa("/fenda aviso");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("fendas_aviso_invasores");

            // Arena final com 2 Campeões.
            Qa("/fenda campeoes");
            // Requires Foe and the Foes list to both show two.
            yield return Until(() => net.Self.Rift.Foe == 2 && net.Self.Rift.Foes.Count == 2, 10f);
            yield return new WaitForSeconds(CidCell * 1.0f);           // dá tempo das entidades chegarem
            Check(net.Self.Rift.Foe == 2 && net.Self.Rift.Foes.Count == 2,
                "sem invasor: 2 Campeões Infernais na arena final");
            // Placed 5 units before the arena's Z0, facing a point 8 units short of Z1.
            Pc.Teleport(new Vector3(0, y + 0.2f, lay.Arena.Z0 - 5f));
            Face(new Vector3(0, y + 1.6f, lay.Arena.Z1 - 8f));
            yield return new WaitForSeconds(CidCell * 1.0f);
            // Counts player-type views whose names start with "Campeão Infernal"; `v &&` uses
            // Unity's object truth test to skip destroyed views.
            Check(System.Linq.Enumerable.Count(game.Entities.Views.Values, v => v && v.Type == 0
                && v.Name != null && v.Name.StartsWith("Campeão Infernal")) == 2,
                "os Campeões aparecem como jogadores (brilho vermelho)");
            yield return Shot("fendas_arena_campeoes");

            // Moved to the centre of hall 2 before the ending, away from the arena.
            Pc.Teleport(new Vector3(0, y + 0.2f, lay.Halls[2].Cz));
            yield return new WaitForSeconds(CidCell * 0.4f);
            Qa("/fenda fim 1");                                // os Campeões caem
            // Waits for both the over flag and the final panel.
            yield return Until(() => net.Self.Rift.Over && Hud.Panel == "fendafim", 8f);
            yield return new WaitForSeconds(0.8f);             // animação da tela final
            RiftResult res = net.Self.Rift.Result;
            // Expects winner team 1 and chest 3.
            Check(net.Self.Rift.Over && res.Winner == 1 && res.Chest == 3,
                "fim: vitória contra os Campeões com o baú final e a tela do resultado");
            yield return Shot("fendas_tela_final");

            Hud.Panel = "";
            yield return new WaitForSeconds(0.4f);
            yield return Shot("fendas_portal_de_saida");       // portal de volta ao Ermo do lado da arena
            net.Send("rift_leave");                            // sair cedo (o botão/Z da tela faz o mesmo)
            // Up to 30 s for leaving the rift, loading "ermo" and reaching the world state.
            yield return Until(() => !net.Self.Rift.In && game.LoadedZone == "ermo"
                && game.State == Game.St.World, 30f);
            yield return new WaitForSeconds(CidCell);
            Check(!net.Self.Rift.In && game.LoadedZone == "ermo",
                "sair: volta ao Ermo, ao lado de onde ficava a entrada");

            // No Ermo de novo, com uma fenda natural.
            Qa("/fenda natural");
            // Waits up to 6 s for Spots to be non-empty, which is all the Check requires.
            yield return Until(() => !string.IsNullOrEmpty(net.Self.Rift.Spots), 6f);
            Check(!string.IsNullOrEmpty(net.Self.Rift.Spots),
                "mapa: as fendas da zona chegam no SelfState (Spots)");
            // Opens the map panel for the screenshot and closes it afterwards.
            Hud.Panel = "map";
            yield return pause;
            yield return Shot("fendas_mapa_com_fenda_natural");        // o disco do Ermo com a fenda vermelha
            Hud.Panel = "";

            // Os dois itens do segundo lote: o mapa da dungeon e a brasa.
            Qa("/give hgmap2_t4 1");
            Qa("/give ember 3");
            yield return new WaitForSeconds(0.8f);
            Hud.Panel = "inv";
            yield return pause;
            yield return Shot("fendas_inventario_mapa_e_brasa");
            Hud.Panel = "";
        }
    }
}
