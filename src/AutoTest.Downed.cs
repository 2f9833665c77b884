/*
 * Three coroutines of the game's regression routine drive it through commands sent by Qa and
 * direct net.Send calls, wait on client state with Until, assert with Check and take screenshots
 * with Shot. Derrubado runs one long sequence: monster targeting, being downed and raised,
 * reviving an ally puppet, a mount absorbing damage, finishing an enemy puppet and the give-up
 * prompt. Each step leans on state left by the one before. Escolhas3 and Escolhas4 request a pick
 * string for each faction weapon, subscribe a lambda to net.OnEvent that tallies hit and fx events
 * into captured locals, and pass getters over those locals to faction routines. A finally block
 * removes the handler.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour // a rotina de regressão do jogo
    {
        /// <summary>
        /// Order matters: each section heals or clears puppets before the next, because later
        /// checks read absolute values such as Hp, DownMax and MountHp.
        /// </summary>
        IEnumerator Derrubado()
        {
            yield return Go("costa");
            Qa("/calm"); Qa("/heal");
            yield return new WaitForSeconds(0.8f);

            // Monsters whose State is 4 are skipped; if no monster is found, the check below is
            // skipped rather than failed.
            var mon = Nearest(v => v.Type == EntityType.Monster && v.State != 4);
            if (mon)
            {
                // Attackable is read while State is temporarily 5, and then State is put back.
                // This tests the local rule without waiting on the server and leaves the real view
                // unchanged.
                var prev = mon.State;
                mon.State = 5; // preparando habilidade — alvo legítimo de ataques
                var attackable = mon.Attackable;
                mon.State = prev;
                Check(attackable, "monstro preparando habilidade (estado 5) continua alvo de ataque (" + mon.Name + ")");
            }

            Qa("/down");
            // The wait ends as soon as Down turns true, and the extra CidCell wait comes before
            // the check.
            yield return Until(() => net.Self.Down, 6);
            yield return new WaitForSeconds(CidCell);
            // DownMax is compared to 45f exactly, so the value received must be exactly 45 and not
            // merely close to it.
            Check(net.Self.Down && net.Self.Dead && !net.Self.DownFinish && net.Self.DownMax == 45f,
                "derrubado (azul): /down deixa caído — 45 s, sem finalização (Down=" + net.Self.Down + ", tempo " + net.Self.DownMax + ")");
            yield return Shot("derrubado_tela_azul");

            Qa("/raise");
            yield return Until(() => !net.Self.Down, 6);
            yield return new WaitForSeconds(1.2f);
            // Hp must be strictly between 0 and MaxHp, so a full-health or zero-health raise
            // fails, and the buff list must contain id "weakened".
            Check(!net.Self.Dead && net.Self.Hp > 0 && net.Self.Hp < net.Self.MaxHp && net.Self.Buffs.Any(b => b.Id == "weakened"),
                "levantar: de pé com parte da vida e o efeito Enfraquecido (" + net.Self.Hp + "/" + net.Self.MaxHp + ")");
            yield return Shot("derrubado_levantou_enfraquecido");

            // reviver — segurar F perto do aliado caído; a barra do anel avança; ao final ele levanta
            Qa("/heal");
            Qa("/boneco aliado");
            EntityView ally = null;
            // The assignment inside the lambda stores the match in ally so it can be used after
            // the wait; Mark 0 picks the ally puppet, while the enemy one below is matched on Mark
            // 1.
            yield return Until(() => (ally = Nearest(v => v.Type == EntityType.Ghost && v.Mark == 0)) != null, 8);
            Check(ally != null, "boneco aliado derrubado aparece à frente (estado 5)");
            if (ally)
            {
                // The view is aimed at a point 0.2 above the ally's transform position before
                // Hud.DownTarget is read.
                Face(ally.transform.position + Vector3.up * 0.2f);
                yield return new WaitForSeconds(1.2f);
                Check(Hud.DownTarget == ally && Hud.DownTargetAlly && !ally.Attackable,
                    "aviso \"Segure F para reviver\" no aliado caído (e ele não é alvo de ataque)");
                yield return Shot("derrubado_aviso_reviver");
                // revive_start is sent directly with the ally's Id rather than through a held key.
                net.Send("revive_start", null, ally.Id);
                yield return Until(() => Hud.DownChanneling, 4);
                yield return new WaitForSeconds(1.2f);
                Check(Hud.DownChanneling && Hud.DownChan01 > 0.2f, "reviver: o anel de progresso aparece enquanto canaliza (" + Hud.DownChan01.ToString("0.00") + ")");
                yield return Shot("derrubado_revivendo");
                // The wait stops if the view is destroyed, Mark becomes 2 or State leaves 5. The
                // check afterwards still needs the view to exist and be neither 5 nor 4, so a
                // destroyed view counts as failure.
                yield return Until(() => ally == null || ally.Mark == 2 || ally.State != 5, 8);
                yield return new WaitForSeconds(0.8f);
                Check(ally && ally.State != 5 && ally.State != 4, "reviver: concluído, o aliado fica de pé");
                yield return Shot("derrubado_aliado_de_pe");
            }
            // Clearing the puppets keeps the next Nearest lookups from matching leftovers.
            Qa("/boneco limpar");
            yield return new WaitForSeconds(0.5f);

            // montaria — com montaria equipada e montado, o dano gasta a vida dela (MountHp);
            // zerada, o jogador desce do cavalo.
            Qa("/heal");
            Qa("/give mount_warhorse 1");
            yield return new WaitForSeconds(1);
            // FindIndex gives -1 if the item has not arrived yet. Equip is then skipped, and the
            // mounted check below fails.
            var horseIdx = net.Self.Inv.FindIndex(i => i.Id == "mount_warhorse");
            if (horseIdx >= 0)
                net.Send("equip", null, horseIdx);
            yield return new WaitForSeconds(1f);
            Pc.ToggleMount();
            yield return Until(() => Pc.Mounted, 5);
            yield return new WaitForSeconds(1f);
            Check(Pc.Mounted && net.Self.MountMax == 1100 && net.Self.MountHp == 1100,
                "montaria: montado no Cavalo de Guerra com a vida dela cheia (" + net.Self.MountHp + "/" + net.Self.MountMax + ")");
            // A snapshot is taken before the hit; the check uses >= so regeneration in between
            // does not fail it.
            int hpWithMount = net.Self.Hp;
            Qa("/hit 400"); // golpe grande — a montaria absorve e o jogador não perde vida
            yield return new WaitForSeconds(1.2f);
            // With MountHp at 1100, a 400 hit fully absorbed leaves 700. The check only requires 0
            // < MountHp < 1100.
            Check(Pc.Mounted && net.Self.MountHp < net.Self.MountMax && net.Self.MountHp > 0 && net.Self.Hp >= hpWithMount,
                "montaria (28a): o golpe gasta a vida da montaria; o jogador continua montado e inteiro (" + net.Self.MountHp + "/" + net.Self.MountMax + ")");
            yield return Shot("derrubado_montaria_barra");
            // After the 400 hit, 900 more is enough to exceed the 700 left, so MountHp reaches 0
            // and the player dismounts.
            Qa("/hit 900"); // zera a montaria
            yield return Until(() => !Pc.Mounted, 5);
            yield return new WaitForSeconds(1f);
            Check(!Pc.Mounted && net.Self.MountHp == 0 && !net.Self.Dead, "montaria (28a): zerada, o jogador desce (e não morre)");
            yield return Shot("derrubado_montaria_zerada");

            // finalizar — na zona vermelha: segurar F no caído indefeso; a barra vai até o fim e o inimigo morre
            yield return Go("charco");
            Qa("/calm"); Qa("/heal");
            yield return new WaitForSeconds(0.8f);
            Qa("/boneco inimigo");
            EntityView rival = null;
            // Mark 1 selects the enemy puppet spawned by "/boneco inimigo".
            yield return Until(() => (rival = Nearest(v => v.Type == EntityType.Ghost && v.Mark == 1)) != null, 8);
            Check(rival != null, "boneco inimigo derrubado aparece à frente (estado 5)");
            if (rival)
            {
                Face(rival.transform.position + Vector3.up * 0.2f);
                yield return new WaitForSeconds(1.2f);
                // !Hud.DownTargetAlly is what separates the finish prompt from the revive prompt
                // checked earlier.
                Check(Hud.DownTarget == rival && !Hud.DownTargetAlly && !rival.Attackable,
                    "aviso \"Segure F para finalizar\" no inimigo caído (zona vermelha; caído não é alvo de ataque)");
                yield return Shot("derrubado_aviso_finalizar");
                net.Send("finish_start", null, rival.Id);
                yield return Until(() => Hud.DownChanneling, 4);
                yield return new WaitForSeconds(1);
                Check(Hud.DownChanneling, "finalizar: o anel de progresso aparece enquanto canaliza");
                yield return Shot("derrubado_finalizando");
                EntityView bag = null;
                // Finishing is detected by any Bag entity appearing nearby, not by reading the
                // rival's state.
                yield return Until(() => (bag = Nearest(v => v.Type == EntityType.Bag)) != null, 8);
                yield return new WaitForSeconds(0.8f);
                Check(bag != null, "finalizar: o inimigo morre e o saco dele fica no chão (janela de saque)");
                yield return Shot("derrubado_finalizado_saco");
            }
            Qa("/boneco limpar");
            Qa("/calm"); Qa("/heal");
            yield return new WaitForSeconds(0.6f);

            // desistir no vermelho: na zona vermelha /down deixa caído com finalização; o primeiro R só pede a confirmação
            Qa("/down");
            // Here both Down and DownFinish must be true, and DownMax must equal 30f exactly.
            yield return Until(() => net.Self.Down && net.Self.DownFinish, 6);
            yield return new WaitForSeconds(CidCell);
            Check(net.Self.Down && net.Self.DownFinish && net.Self.DownMax == 30f,
                "derrubado (vermelha): 30 s e com finalização (tempo " + net.Self.DownMax + ")");
            yield return Shot("derrubado_tela_vermelha");
            // AskGiveUp is called only once, so the player must still be Down; /raise then
            // restores the player for the final check.
            Hud.AskGiveUp();
            yield return new WaitForSeconds(0.8f);
            Check(net.Self.Down, "desistir (vermelha): o primeiro R só pede a confirmação");
            yield return Shot("derrubado_confirma_desistir");
            Qa("/raise");
            yield return Until(() => !net.Self.Down, 6);
            yield return new WaitForSeconds(0.8f);
            Check(!net.Self.Dead, "o personagem termina o caso de pé");
            Qa("/heal");
        }

        /// <summary>
        /// The weapon list depends on faction; each weapon's accepted pick is checked before combat
        /// starts.
        /// </summary>
        IEnumerator Escolhas3()
        {
            // cada arma pede uma configuração de escolhas e confere se o servidor a aceitou
            var elf = net.Self.Faction == 2;
            var pedidas = elf
                ? new (string f, string p)[] { ("axes", "baab-"), ("hammer", "aaba-"), ("bow", "acaa-") }
                : new (string f, string p)[] { ("dualpistol", "aaba-"), ("rapier", "bbba-"), ("bomb", "bcaa-") };
            // Prerequisite masteries (Req) are raised first, and a null Req means none. Only after
            // the wait are the weapon's own mastery and its "w_<weapon>_t2" item given.
            foreach (var k in pedidas)
            {
                var need = GameData.Weapons[k.f].Req;
                if (need != null) Qa("/mastery " + need + " 60");
            }
            yield return new WaitForSeconds(0.5f);
            foreach (var k in pedidas)
            {
                Qa("/mastery " + k.f + " 60");
                Qa("/give w_" + k.f + "_t2 1");
            }
            yield return new WaitForSeconds(1.0f);
            foreach (var (f, p) in pedidas)
            {
                // The pick string is sent for each weapon in turn. Until compares the normalized
                // pick to the request, while the message shows the raw value that came back.
                net.Send("pick", f, 0, 0, p);
                yield return Until(() => GameData.NormPick(WeaponSystem.PickOf(net.Self, f)) == p, 4);
                Check(GameData.NormPick(WeaponSystem.PickOf(net.Self, f)) == p,
                    "escolhas3: " + GameData.Weapons[f].Name + " aceitou a configuração " + p + " (veio " + WeaponSystem.PickOf(net.Self, f) + ")");
                yield return new WaitForSeconds(1.1f);
            }
            // These locals change after the faction routine has started, so they are passed as
            // getter lambdas rather than as values.
            var fxCharge = 0; var trapEv = 0; var burstEv = 0; var parryEv = 0;
            var stackN = new List<int>(); // posição (1º, 2º…) de cada golpe seguido
            string burstId = null;
            System.Action<Ev> obs = e =>
            {
                // Any of these four fx types adds one to fxCharge.
                if (e.Type == "fx" && (e.Fx.Type == "threat-up-i" || e.Fx.Type == "crit-up-i" || e.Fx.Type == "evasion-up-i" || e.Fx.Type == "pickup-i"))
                    fxCharge++;
                else if (e.Type == "hit")
                {
                    // A hit whose A entity has Id "swingtrap" stores its Dmg, overwriting earlier
                    // values. The same hit still goes through the Det branch below.
                    if (net.Find(e.A)?.Id == "swingtrap")
                        trapEv = e.Dmg;
                    // A Det hit stores parry damage. An own hit appends its position, and any
                    // other hit clears the list. Example: own, own, wolf, own gives [1,2], then
                    // [], then [1].
                    if (e.Det)
                        parryEv = e.Dmg;
                    else if (e.Attacker == net.SelfId)
                        stackN.Add(stackN.Count + 1); // cada golpe da corrente, em ordem de chegada
                    else
                        stackN.Clear();
                }
                else if (e.Type == "fx" && e.Fx.Type == "burst" && (e.Text == "ghost" || e.Text == "horse"))
                {
                    burstEv = e.Burst;
                    burstId = e.Text;
                }
            };
            // The handler is attached before travel and spawn, so events from the whole combat
            // phase are counted.
            net.OnEvent += obs;
            try
            {
                Qa("/go " + (elf ? "bosque" : "costa"));
                yield return new WaitForSeconds(2.5f);
                Qa("/heal");
                Qa("/spawn alpha_wolf");
                yield return new WaitForSeconds(1.2f);
                Qa("/calm");
                EntityView wolf = null;
                yield return Until(() => (wolf = Nearest(v => v.Type == EntityType.Monster)) != null, 3);
                Check(wolf != null, "escolhas3: lobo-alfa de alvo (/spawn) apareceu");
                // yield break still runs the finally block below but skips the trailing /calm and
                // /heal.
                if (!wolf) yield break;
                if (elf)
                    yield return Escolhas3Elfo(wolf, stackN, () => fxCharge);
                else
                    yield return Escolhas3Pirata(wolf, stackN, () => fxCharge, () => trapEv, () => burstEv, () => burstId, () => parryEv);
            }
            finally
            {
                // Removing the handler stops later tests from writing into this coroutine's
                // captured counters.
                net.OnEvent -= obs;
            }
            Qa("/calm"); Qa("/heal");
        }

        /// <summary>
        /// Same setup as Escolhas3: one elf weapon or five pirate weapons, then combat with event
        /// counters.
        /// </summary>
        IEnumerator Escolhas4()
        {
            var elf = net.Self.Faction == 2;
            var pedidas = elf
                ? new (string f, string p)[] { ("bow", "aaba-") }
                : new (string f, string p)[] {
                    ("pistol", "caaa-"), ("rifle", "baaa-"), ("blunderbuss", "baaa-"), ("bomb", "aaab-"), ("sabre", "aaba-") };
            foreach (var k in pedidas)
            {
                var need = GameData.Weapons[k.f].Req;
                if (need != null) Qa("/mastery " + need + " 60");
            }
            yield return new WaitForSeconds(0.5f);
            foreach (var k in pedidas)
            {
                Qa("/mastery " + k.f + " 60");
                Qa("/give w_" + k.f + "_t2 1");
            }
            yield return new WaitForSeconds(1.0f);
            foreach (var (f, p) in pedidas)
            {
                net.Send("pick", f, 0, 0, p);
                yield return Until(() => GameData.NormPick(WeaponSystem.PickOf(net.Self, f)) == p, 4);
                Check(GameData.NormPick(WeaponSystem.PickOf(net.Self, f)) == p,
                    "escolhas4: " + GameData.Weapons[f].Name + " aceitou a configuração " + p + " (veio " + WeaponSystem.PickOf(net.Self, f) + ")");
                yield return new WaitForSeconds(1.1f);
            }
            var bounceEv = 0; var turretEv = 0; var stealthIn = 0; var stealthOut = 0;
            System.Action<Ev> obs = e =>
            {
                // Damage is attributed by the Id of entity A ("elfbounce" or "elfturret"), and the
                // last hit overwrites earlier ones.
                if (e.Type == "hit" && net.Find(e.A)?.Id == "elfbounce") bounceEv = e.Dmg;
                else if (e.Type == "hit" && net.Find(e.A)?.Id == "elfturret") turretEv = e.Dmg;
                else if (e.Type == "fx" && e.Fx.Type == "stealth")
                {
                    // A stealth fx with Text "1" counts as entering stealth; any other text counts
                    // as leaving.
                    if (e.Text == "1") stealthIn++; else stealthOut++;
                }
            };
            net.OnEvent += obs;
            try
            {
                Qa("/go " + (elf ? "bosque" : "costa"));
                yield return new WaitForSeconds(2.5f);
                // dois lobos-alfa de alvo
                Qa("/heal");
                Qa("/spawn alpha_wolf");
                // Two wolves are spawned, but only the nearest one is passed to the faction
                // routine.
                Qa("/spawn alpha_wolf");
                yield return new WaitForSeconds(1.2f);
                Qa("/calm");
                EntityView wolf = null;
                yield return Until(() => (wolf = Nearest(v => v.Type == EntityType.Monster)) != null, 3);
                Check(wolf != null, "escolhas4: lobo-alfa de alvo (/spawn) apareceu");
                if (!wolf) yield break;
                if (elf)
                    yield return Escolhas4Elfo(wolf, () => bounceEv, () => turretEv);
                else
                    yield return Escolhas4Pirata(wolf, () => stealthIn, () => stealthOut, () => bounceEv, () => turretEv);
            }
            finally
            {
                net.OnEvent -= obs;
            }
            Qa("/calm"); Qa("/heal");
        }
    }
}
